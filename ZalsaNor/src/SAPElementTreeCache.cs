/*
 * Walks the active window of the SAP session for a window handle breadth-first, builds an
 * SAPElementTree node for each component, and indexes every node under its Id, Name and Text. Each
 * walk clears the index before it starts. After a completed walk, every indexed node is copied
 * into lookupForDelta, and during the next walk any node missing from that copy sets
 * hasElementTreeChanged. Each step checks for a mouse press and for cancellation, so a walk can
 * stop part way and leave the index partial.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using static CalbeFen.Logger;
using sapfewse;

namespace ZalsaNor
{
    public class SAPElementTreeCache : ElementTreeCache
    {
        /// <summary>
        /// A key maps to every node that has that Id, Name or Text, so one node can sit under three
        /// keys, or twice in one list when its Name equals its Text.
        /// </summary>
        private ConcurrentDictionary<string, List<SAPElementTree>> propertyToSAPElementMapping = new ConcurrentDictionary<string, List<SAPElementTree>>();
        /// <summary>
        /// Holds the previous completed walk's nodes; ClearCache does not empty it.
        /// </summary>
        private List<SAPElementTree> lookupForDelta = new List<SAPElementTree>();

        public override void WalkElementTree(IntPtr hwnd , int multiFindTreeWalk , CancellationToken token)
        {
            GuiSession activeSession = SAPElementProcessor.Instance.getSession(hwnd);
            ClearCache();
            if (activeSession == null)
            {
                // Without a session the index stays empty and the counter is set to zero;
                // lookupForDelta keeps the previous walk's nodes.
                SetCounter(0);
                return;
            }
            stopWatch.Restart();
            
            // Read before the null check below, so a null ActiveWindow leaves a null title.
            pageTitle = activeSession.ActiveWindow?.Text;
            GuiFrameWindow activeWindow = activeSession.ActiveWindow;
            if(activeWindow == null)
            {
                // Returns with the index empty and the page title null; the counter is not set on
                // this path.
                return;
            }
            Queue<GuiComponent> queue = new Queue<GuiComponent>();
            queue.Enqueue(activeWindow);

            Dictionary<GuiComponent , SAPElementTree> sapElementDictionary = new Dictionary<GuiComponent, SAPElementTree>();
            
            while (queue.Count > 0)
            {
                // A cancelled token throws OperationCanceledException here, leaving the index
                // partly filled and lookupForDelta still holding the previous walk's nodes.
                CalbeFen.MouseUtil.checkForMousePress();
                token.ThrowIfCancellationRequested();
                GuiComponent curr = queue.Dequeue();
                SAPElementTree curr_tree = null;

                Tuple<GuiComponentCollection, string> collectionAndText = GetCollectionAndTextPair(curr);

                // Only the root is missing here; every child got its node, with its parent link,
                // when its parent was processed.
                if (!sapElementDictionary.ContainsKey(curr))
                {
                    curr_tree = new SAPElementTree(curr , null);
                    sapElementDictionary.Add(curr, curr_tree);
                }
                curr_tree = sapElementDictionary[curr];

                //if delta is enabled for tree walk then check if the current tree element is already present in lookup list
                // we still need to walk the tree completely to keep populating the tree
                if(lookupForDelta.Count>0)
                {
                    // The || keeps the flag true once set, and the check runs only when an earlier
                    // walk has filled the lookup list.
                    hasElementTreeChanged = hasElementTreeChanged || !lookupForDelta.Contains(curr_tree);
                }

                if (sapElementDictionary.ContainsKey(curr) && collectionAndText.Item1 != null)
                {
                    List<SAPElementTree> listComponentTrees = new List<SAPElementTree>();
                    foreach(GuiComponent guiComponent in collectionAndText.Item1)
                    {
                        SAPElementTree newTree = new SAPElementTree(guiComponent, curr_tree);
                        listComponentTrees.Add(newTree);
                        // Dictionary.Add throws if the same key is already present.
                        sapElementDictionary.Add(guiComponent, newTree);
                    }
                    sapElementDictionary[curr].SetChildren(listComponentTrees);
                }
                PopulateSAPElementDictionary(curr.Id, curr_tree);
                PopulateSAPElementDictionary(curr.Name, curr_tree);
                PopulateSAPElementDictionary(collectionAndText.Item2, curr_tree);

                // Non-containers return no collection, so they are indexed but add nothing to the
                // queue.
                if (collectionAndText.Item1 == null) continue;
                for (int i = 0; i < collectionAndText.Item1.Length; i++)
                {
                    if(collectionAndText.Item1.ElementAt(i) != null)
                    { 
                        queue.Enqueue(collectionAndText.Item1.ElementAt(i));
                    }

                }
            }
            // Rebuilt from the index values, so a node indexed under several keys is added several
            // times.
            lookupForDelta.Clear();
            foreach (List<SAPElementTree> value in propertyToSAPElementMapping.Values)
            {
                foreach (SAPElementTree element in value)
                {
                    lookupForDelta.Add(element);
                }
            }
        }

        private void PopulateSAPElementDictionary(string key , SAPElementTree wrapperElement)
        {
            // Null or empty values are not indexed, so components with a blank name or text are
            // found only by their Id.
            if (key == null || key == string.Empty) 
            return;

            List<SAPElementTree> value = this.propertyToSAPElementMapping.ContainsKey(key) ? this.propertyToSAPElementMapping[key] : null;

            if (value == null)
            {
                value = new List<SAPElementTree>();
                this.propertyToSAPElementMapping.TryAdd(key, value);
            }
            value.Add(wrapperElement);
        }

        /// <summary>
        /// Status bars are cast to GuiStatusbar and other containers to GuiVContainer, both giving
        /// children and text. Non-containers are cast to GuiVComponent for text only. A failed cast
        /// is logged with the element type and rethrown, which ends the walk.
        /// </summary>
        private Tuple<GuiComponentCollection , string> GetCollectionAndTextPair(GuiComponent element)
        {
            GuiComponentCollection children = null;
            string text = string.Empty;

            try
            {
                if (element.ContainerType)
                {
                    if ("GuiStatusbar".Equals(element.Type))
                    {
                        children = ((GuiStatusbar) element).Children;
                        text = ((GuiStatusbar) element).Text;
                    }
                    else
                    {
                        children = ((GuiVContainer) element).Children;
                        text = ((GuiVContainer)element).Text;
                    }
                }
                else
                {
                    children = null;
                    text = ((GuiVComponent)  element).Text;
                }
                
            }
            catch (InvalidCastException e)
            {
                Log.Error("Exception occurred " + e.ToString() + " for element type : " + element.Type.ToString());
                throw e;
            }
            
            return new Tuple<GuiComponentCollection, string>(children , text);
        }

        /// <summary>
        /// A missing key gives a new empty list; a found key returns the list held in the index
        /// itself.
        /// </summary>
        public override List<SAPElementTree> GetElementsFromDictionary(string key)
        {
            return this.propertyToSAPElementMapping.ContainsKey(key) ? propertyToSAPElementMapping[key] : new List<SAPElementTree>();
        }

        /// <summary>
        /// Empties only the property index, not lookupForDelta.
        /// </summary>
        public void ClearCache()
        {
            this.propertyToSAPElementMapping.Clear();
        }
    }
}
