// Stand-in for SAP GUI and its scripting engine (the COM interop assemblies sapfewse and
// saprotwr.net), a host program that is not rebuilt: the types and members the code names, so it
// compiles. SAP GUI is reached only through COM activation by CLSID, which aborts Mono, so nothing
// here does work.
using System.Collections;

namespace sapfewse
{
    public interface GuiComponent
    {
        string Id { get; }
        string Name { get; }
        string Type { get; }
        int TypeAsNumber { get; }
        bool ContainerType { get; }
        object Parent { get; }
    }

    public interface GuiVComponent : GuiComponent
    {
        string Text { get; set; }
        int ScreenLeft { get; }
        int ScreenTop { get; }
        int Left { get; }
        int Top { get; }
        int Width { get; }
        int Height { get; }
    }

    public interface GuiComponentCollection : IEnumerable
    {
        int Count { get; }
        int Length { get; }
        GuiComponent ElementAt(int index);
    }

    public interface GuiContainer : GuiComponent
    {
        GuiComponentCollection Children { get; }
        GuiComponent FindById(string id, object raise = null);
    }

    public interface GuiVContainer : GuiVComponent, GuiContainer
    {
        GuiComponentCollection FindAllByNameEx(string name, int type);
    }

    public interface GuiFrameWindow : GuiVContainer
    {
        int Handle { get; }
    }

    public interface GuiSession : GuiContainer
    {
        GuiFrameWindow ActiveWindow { get; }
        bool Busy { get; }
        bool IsActive { get; }
    }

    public interface GuiConnection : GuiContainer
    {
    }

    public interface GuiApplication : GuiContainer
    {
        GuiComponentCollection Connections { get; }
    }

    public interface GuiShell : GuiVContainer
    {
        string SubType { get; }
    }

    public interface GuiGridView : GuiShell
    {
        object ColumnOrder { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        int GetCellLeft(int row, string column);
        int GetCellTop(int row, string column);
        int GetCellWidth(int row, string column);
        int GetCellHeight(int row, string column);
    }

    public interface GuiTree : GuiShell
    {
        IEnumerable GetAllNodeKeys();
        string GetNodeTextByKey(string key);
        int GetNodeLeft(string key);
        int GetNodeTop(string key);
        int GetNodeWidth(string key);
        int GetNodeHeight(string key);
    }

    public interface GuiStatusbar : GuiVContainer
    {
    }

    public interface ISapSessionTarget
    {
        dynamic FindByPosition(int x, int y, object raise = null);
    }

    public interface ISapVContainerTarget
    {
        GuiComponent FindById(string id, object raise = null);
    }
}

namespace saprotwr.net
{
    public interface CSapROTWrapper
    {
        object GetROTEntry(string name);
    }
}
