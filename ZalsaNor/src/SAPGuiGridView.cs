using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor
{
    /// <summary>
    /// Gui Grid view implementation from SAP Gui Shell
    /// </summary>
    class SAPGuiGridView : SAPGuiShellComponent
    {
        private sapfewse.GuiShell shell;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shell">SAP Gui Shell</param>
        public SAPGuiGridView(sapfewse.GuiShell shell)
        {
            this.shell = shell;
        }

        /// <summary>
        /// Method to get an element present in the cell by the coordinates in the Gui Grid View
        /// </summary>
        /// <param name="session"></param>
        /// <param name="element">Zalvelia element object</param>
        /// <param name="point">Coordinates of the target element</param>
        public void GetElementByPosition(sapfewse.GuiSession session, ZalveliaSAPWrapper element, tagPOINT point)
        {
            // The factory creates this class only for the GridView subtype, which is what makes
            // the cast valid.
            sapfewse.GuiGridView gridView = (sapfewse.GuiGridView)shell;

            string windowId = session.ActiveWindow.Id;
            string windowName = session.ActiveWindow.Text;
            Logger.Log.Debug("GridView located: " + gridView.Id);

            // two lines to get the screenTop and screenLeft during the search process
            int gridViewScreenTop = gridView.ScreenTop;
            int gridViewScreenLeft = gridView.ScreenLeft;

            // Convert object[] to string []
            string[] columnIds = GetColumnIds(gridView.ColumnOrder);

            bool found = false;
            // The scan is row by row and stops at the first cell containing the point. Edges are
            // inclusive, so a point on a shared border goes to the earlier cell. If nothing
            // matches, the element is left untouched.
            for (int row = 0; row < gridView.RowCount && !found; row++)
            {
                for (int column = 0; column < gridView.ColumnCount && !found; column++)
                {
                    String currentColumnId = columnIds[column];

                    int cellLeft = gridView.GetCellLeft(row, currentColumnId);
                    int cellTop = gridView.GetCellTop(row, currentColumnId);
                    int height = gridView.GetCellHeight(row, currentColumnId);
                    int width = gridView.GetCellWidth(row, currentColumnId);

                    // Example: with the grid at 100,200 and a cell at 10,20 sized 50x18, the cell
                    // spans x 110–160 and y 220–238.
                    int screenLeft = gridViewScreenLeft + cellLeft;
                    int screenRight = gridViewScreenLeft + cellLeft + width;
                    int screenTop = gridViewScreenTop + cellTop;
                    int screenBottom = gridViewScreenTop + cellTop + height;

                    if (point.x >= screenLeft && point.x <= screenRight
                        && point.y >= screenTop && point.y <= screenBottom)
                    {
                        Logger.Log.Debug("Current cell is: " + row + " " + column);
                        found = true;

                        // The relative id "[row,column]" has the same form that GetElementById and
                        // GetCoordinates parse.
                        string relativeId = "[" + row + "," + currentColumnId + "]";

                        element.setSAPElement(gridView);
                        element.screenLeft = screenLeft;
                        element.id = gridView.Id + "/" + relativeId;
                        element.helpText = relativeId;
                        element.activeWindowId = windowId;
                        element.activeWindowName = windowName;
                        element.height = height;
                        element.screenTop = screenTop;
                        element.p_id = gridView.Id;
                        element.relativeId = relativeId;
                        element.p_name = gridView.Name;
                        element.p_type = gridView.TypeAsNumber;
                        element.p_typeName = gridView.Type;
                        element.name = relativeId;
                        // Left and top are set to screen coordinates, not grid-relative ones.
                        element.left = screenLeft;
                        element.top = screenTop;
                        element.type = gridView.TypeAsNumber;
                        element.typeName = shell.SubType;
                        element.containerType = gridView.ContainerType;
                        element.width = width;
                    }

                }
            }
        }

        /// <summary>
        /// Method to get an element present in the cell from the Id in the Gui Grid View
        /// </summary>
        /// <param name="element">Zalvelia element object</param>
        /// <param name="cellLocation">Id of the target element</param>

        public void GetElementById(ZalveliaSAPWrapper element, String cellLocation)
        {
            sapfewse.GuiGridView gridView = (sapfewse.GuiGridView)shell;

            Logger.Log.Debug("GridView located: " + gridView.Id);

            // two lines to get the screenTop and screenLeft during the search process
            int gridViewScreenTop = gridView.ScreenTop;
            int gridViewScreenLeft = gridView.ScreenLeft;

            // Expects the form "[row,columnId]". Example: "[3,MATNR]" gives row 3 and column
            // "MATNR". A malformed id throws on the index or on the parse.
            String[] word = cellLocation.Split(',');
            int row = Int32.Parse(word[0].Split('[')[1]);
            String currentColumnId = word[1].Split(']')[0];

            int cellLeft = gridView.GetCellLeft(row, currentColumnId);
            int cellTop = gridView.GetCellTop(row, currentColumnId);
            int height = gridView.GetCellHeight(row, currentColumnId);
            int width = gridView.GetCellWidth(row, currentColumnId);

            int screenLeft = gridViewScreenLeft + cellLeft;
            int screenRight = gridViewScreenLeft + cellLeft + width;
            int screenTop = gridViewScreenTop + cellTop;
            int screenBottom = gridViewScreenTop + cellTop + height;

            Logger.Log.Debug("Cell located: " + cellLocation + " Left: " + cellLeft + " Top: " + cellTop + " Width: " + width + " Height: " + height + " GridView screen left: " + gridViewScreenLeft + " GridView screen top: " + gridViewScreenTop + " GridView Left: " + gridView.Left + " GridView Top: " + gridView.Top);

            element.setSAPElement(gridView);
            element.screenLeft = screenLeft;
            element.id = gridView.Id + "/" + cellLocation;
            element.helpText = cellLocation;
            element.height = height;
            element.screenTop = screenTop;
            element.p_id = gridView.Id;
            element.relativeId = cellLocation;
            element.p_name = gridView.Name;
            element.p_type = gridView.TypeAsNumber;
            element.p_typeName = gridView.Type;
            element.name = cellLocation;
            element.left = screenLeft;
            element.top = screenTop;
            element.type = gridView.TypeAsNumber;
            element.typeName = shell.SubType;
            element.containerType = gridView.ContainerType;
            element.width = width;
        }

        /// <summary>
        /// Method to get an element inside a shell by its name
        /// </summary>
        /// <param name="name">Expected name of the element</param>
        /// <returns>List of all elements that match the given name in the Gui Shell</returns>
        public List<IUIElement> GetElementByName(string name)
        {
            // Grid cells are never matched by name; this always returns an empty list.
            return new List<IUIElement>();
        }

        /// <summary>
        /// Method to get all the possible ids inside the grid view
        /// </summary>
        /// <returns>Column ids inside the grid view</returns>
        private String[] GetColumnIds(Object columnIds)
        {
            // The COM ColumnOrder value arrives as an untyped enumerable, so each entry is turned
            // into its string id.
            return ((IEnumerable)columnIds).Cast<Object>().Select(x => x.ToString()).ToArray();
        }

        /// <summary>
        /// Method to get the coordinates of the element
        /// </summary>
        /// <param name="element">element to be located</param>
        /// <param name="cellLocation">id of the element</param>
        public void GetCoordinates(ZalveliaSAPWrapper element, string cellLocation)
        {
            sapfewse.GuiGridView gridView = (sapfewse.GuiGridView)shell;

            Logger.Log.Debug("GridView located: " + gridView.Id);

            int gridViewScreenTop = gridView.ScreenTop;
            int gridViewScreenLeft = gridView.ScreenLeft;

            // Same "[row,columnId]" parsing as GetElementById; only geometry and helpText are
            // updated here.
            String[] word = cellLocation.Split(',');
            int row = Int32.Parse(word[0].Split('[')[1]);
            String currentColumnId = word[1].Split(']')[0];

            int cellLeft = gridView.GetCellLeft(row, currentColumnId);
            int cellTop = gridView.GetCellTop(row, currentColumnId);
            int height = gridView.GetCellHeight(row, currentColumnId);
            int width = gridView.GetCellWidth(row, currentColumnId);

            int screenLeft = gridViewScreenLeft + cellLeft;
            int screenTop = gridViewScreenTop + cellTop;

            element.screenLeft = screenLeft;
            element.height = height;
            element.screenTop = screenTop;
            element.left = screenLeft;
            element.top = screenTop;
            element.width = width;
            element.helpText = cellLocation;
        }
    }
}
