/*
 * Keeps an in-memory index of UI Automation elements and answers element queries from it instead
 * of walking the live tree. Two views are kept in step: lists keyed by a
 * "controlType-automationId-className-name" string for exact lookups, and control type to runtime
 * id to element for fuzzy fallback. A reverse runtime id to control type map lets Remove reach the
 * right inner dictionary. AddMany rebuilds the views off to the side and swaps them in, Add and
 * Remove patch them in place and bump the PageChangeHelper modified count, and a timer drops
 * everything every 30 minutes. Find tries the exact key, then scores names and automation ids by
 * longest-common-substring percentage against MinPercentageMatchNeeded, then may narrow by parent
 * and sibling properties; FindElementsUsingCss narrows through CSS attribute rules one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Helper;
using ZalsaNor.Finder.Shadowui;
using UIPropertyKey = UIAutomationClient.UIA_PropertyIds;

namespace ZalsaNor.Finder
{
    public class ShadowUI : IShadowUI
    {
        /// <summary>
        /// Control type to (runtime id string to element). AddMany and ClearShadowUICache replace
        /// this instance wholesale, so holding a reference to it across a rebuild yields stale data.
        /// </summary>
        public Dictionary<int, Dictionary<string, IUIAutomationElement>> controlTypeRuntimeIdDictionary = new Dictionary<int, Dictionary<string, IUIAutomationElement>>();

        /// <summary>
        /// Reverse index from a runtime id string to the control type it was filed under. Unlike
        /// the other two maps, AddMany writes into this instance directly instead of a fresh one,
        /// so entries from earlier builds stay until ClearShadowUICache replaces it.
        /// </summary>
        public Dictionary<string, int> RuntimeIdControlTypeDictionary = new Dictionary<string, int>();

        /// <summary>
        /// Keyed by the string from GetConstructedKey; Find looks it up with GetCacheKey, which
        /// builds the same shape from the query, so a hit needs all four parts to render
        /// identically. Several elements can share one key, hence the list.
        /// </summary>
        public Dictionary<string, List<IUIAutomationElement>> cacheKeyToElementMap = new Dictionary<string, List<IUIAutomationElement>>();

        /// <summary>
        /// Minimum percentage for PartialMatch, computed as the longest common substring length
        /// times 100 over the query string length; ElementFinderStrategy overwrites it before each
        /// Find.
        /// </summary>
        public int MinPercentageMatchNeeded { get; set; } = 50;

        /// <summary>
        /// Memo for LongestCommonSubstringLength keyed "str1:str2"; it is independent of the
        /// element maps, and only the timer callback resets it.
        /// </summary>
        private Dictionary<string, int> LongestSubstringCache = new Dictionary<string, int>();

        /// <summary>
        /// Constructing an instance starts its recurring clearance timer at once.
        /// </summary>
        public ShadowUI()
        {
            SetupCacheClearanceTimer();
        }

        /// <summary>
        /// Every 30 minutes all caches are dropped so dead elements and the memo cannot grow
        /// without bound. System.Timers raises Elapsed on a thread-pool thread, concurrently with
        /// any running Find or Add, so the plain dictionaries are swapped for empty ones rather
        /// than cleared under a reader.
        /// </summary>
        private void SetupCacheClearanceTimer()
        {
            Timer cacheClearTimer = new Timer();
            // 30 minutes is 1,800,000 ms; AutoReset keeps the timer firing every interval rather
            // than once.
            cacheClearTimer.Interval = TimeSpan.FromMinutes(30).TotalMilliseconds;
            cacheClearTimer.AutoReset = true;
            cacheClearTimer.Elapsed += CacheClearanceCallback;
            // Enabled is set last, after the handler is attached, so no tick can fire before
            // Elapsed is wired.
            cacheClearTimer.Enabled = true;
        }

        private void CacheClearanceCallback(object source, ElapsedEventArgs e)
        {
            ClearShadowUICache();
            // The memo is reset here but not in ClearShadowUICache, so an explicit clear keeps
            // memoised substring lengths.
            LongestSubstringCache = new Dictionary<string, int>();
        }

        public void ClearShadowUICache()
        {
            controlTypeRuntimeIdDictionary = new Dictionary<int, Dictionary<string, IUIAutomationElement>>();
            RuntimeIdControlTypeDictionary = new Dictionary<string, int>();
            cacheKeyToElementMap = new Dictionary<string, List<IUIAutomationElement>>();
            Helper.PageChangeHelper.Clear();
        }

        /// <summary>
        /// Returns total elements cached
        /// </summary>
        public int ElementsCount => cacheKeyToElementMap?.Values.Sum(elements => elements.Count) ?? 0;

        /// <summary>
        /// An element counts as having no position when both left and right of its bounding
        /// rectangle are 0; top and bottom are not checked. Each read is a call into the element
        /// and can throw COMException once the element is gone, which Find, FilterByProperties and
        /// GetPropertyInfo catch per element.
        /// </summary>
        public static bool IsZeroPosition(IUIAutomationElement element)
        {
            return element.CurrentBoundingRectangle.left == 0 && element.CurrentBoundingRectangle.right == 0;
        }
        /// <summary>
        /// Rebuilds the key map and the control type map from a full element list. Both are filled
        /// as local dictionaries and assigned only after the loop, so a Find running meanwhile
        /// keeps seeing the previous complete maps until the swap.
        /// </summary>
        public void AddMany(List<IUIAutomationElement> allElements)
        {
            // A null or empty list returns before anything is touched, so it leaves the existing
            // cache in place rather than clearing it.
            if (allElements == null || allElements.Count == 0) return;

            try
            {
                var tempControlTypeRuntimeIdDictionary = new Dictionary<int, Dictionary<string, IUIAutomationElement>>(16);
                // Capacity is the element count, the most distinct keys the list can produce.
                var tempCacheKeyToElementMap = new Dictionary<string, List<IUIAutomationElement>>(allElements.Count);

                foreach (var element in allElements)
                {
                    if (element == null) continue;

                    try
                    {
                        // A failure on this or any later read skips only this element through the
                        // inner catch.
                        int controlType = (int)CommonUtil.GetPropertyValue(UIPropertyKey.UIA_ControlTypePropertyId, element);
                        string constructedKey = GetConstructedKey(element);

                        // Update cacheKeyToElementMap
                        if (!tempCacheKeyToElementMap.TryGetValue(constructedKey, out var elementList))
                        {
                            // Elements sharing a key go into one list in input order; two buttons
                            // with the same automation id, class and name both land under one key.
                            tempCacheKeyToElementMap[constructedKey] = new List<IUIAutomationElement> { element };
                        }
                        else
                        {
                            elementList.Add(element);
                        }

                        // Update controlTypeRuntimeIdDictionary
                        if (!tempControlTypeRuntimeIdDictionary.TryGetValue(controlType, out var runtimeIdDict))
                        {
                            // The inner dictionary for a control type is created on its first
                            // element.
                            runtimeIdDict = new Dictionary<string, IUIAutomationElement>();
                            tempControlTypeRuntimeIdDictionary[controlType] = runtimeIdDict;
                        }

                        // If reading the runtime id throws, the element is already in the key map
                        // but never reaches the control type map, so only exact-key lookups can
                        // find it.
                        object runtimeId = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_RuntimeIdPropertyId, element);
                        string uniqueId = CommonUtil.CreateUniqueId(runtimeId);

                        // Elements with a null or empty unique id are likewise left out of the
                        // control type map; a repeated id keeps the last element seen.
                        if (!string.IsNullOrEmpty(uniqueId))
                        {
                            // The reverse map is written on the live dictionary, not a temporary
                            // one, so it changes before the swap below.
                            runtimeIdDict[uniqueId] = element;
                            // Update RuntimeIdControlTypeDictionary
                            RuntimeIdControlTypeDictionary[uniqueId] = controlType;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error processing UI element: " + ex.Message, ex);
                    }
                }
                // Runs before the swap; if the outer try fails before this point, the old maps
                // stay as they were.
                PageChangeHelper.Clear();

                // Swap the temporary dictionaries with the actual ones
                controlTypeRuntimeIdDictionary = tempControlTypeRuntimeIdDictionary;
                cacheKeyToElementMap = tempCacheKeyToElementMap;
            }
            catch (Exception ex)
            {
                Log.Error("Error in AddMany method: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Patches the live maps for one new element. The modified-element count is bumped first,
        /// so it counts even when a property read then fails; any exception is swallowed and
        /// whatever was already written stays.
        /// </summary>
        public void Add(IUIAutomationElement element, Array runtimeId)
        {
            try
            {
                PageChangeHelper.IncrementCountOfModifiedElements();
                int controlType = (int)CommonUtil.GetPropertyValue(UIPropertyKey.UIA_ControlTypePropertyId, element);
                string constructedKey = GetConstructedKey(element);

                // Update cacheKeyToElementMap
                if (!cacheKeyToElementMap.ContainsKey(constructedKey))
                {
                    cacheKeyToElementMap.Add(constructedKey, new List<IUIAutomationElement> { element });
                }
                else
                {
                    cacheKeyToElementMap[constructedKey].Add(element);
                }

                // Update controlTypeRuntimeIdDictionary
                if (!controlTypeRuntimeIdDictionary.TryGetValue(controlType, out var runtimeIdDict))
                {
                    // The first element of a new control type creates its inner dictionary, which
                    // is then fetched back into runtimeIdDict.
                    controlTypeRuntimeIdDictionary.Add(controlType, new Dictionary<string, IUIAutomationElement>());
                    runtimeIdDict = controlTypeRuntimeIdDictionary[controlType];
                }
                string uniqueId = CommonUtil.CreateUniqueId(CommonUtil.GetPropertyValue(UIPropertyKey.UIA_RuntimeIdPropertyId, element));
                // Only null is skipped here, so unlike AddMany an empty id string is still stored
                // as a key.
                if (uniqueId != null)
                {
                    runtimeIdDict[uniqueId] = element;
                    controlTypeRuntimeIdDictionary[controlType][uniqueId] = element;
                    RuntimeIdControlTypeDictionary[uniqueId] =  controlType;
                }

            }
            catch (Exception e)
            {
            }
            
        }

        /// <summary>
        /// Removes one element from the live maps. The key is read from the element before anything
        /// changes; if that read throws COMException, the method returns without counting or
        /// removing anything. Exceptions other than COMException reach the caller.
        /// </summary>
        public void Remove(IUIAutomationElement element, Array runtimeId)
        {
            try
            {
                var constructedKey = GetConstructedKey(element);
                PageChangeHelper.IncrementCountOfModifiedElements();
                if (cacheKeyToElementMap.ContainsKey(constructedKey))
                {
                    // List.Remove drops the first entry equal to the given object; the key stays,
                    // possibly with an empty list, which Find then treats as no exact hit and
                    // moves on to the fallback.
                    cacheKeyToElementMap[constructedKey].Remove(element);
                }
                // The runtime id for the second map comes from the argument, not from the element.
                string uniqueId = CommonUtil.CreateUniqueId(runtimeId);
                if (uniqueId == null)
                {
                    return;
                }
                // The reverse map supplies the control type, so the element is not queried again;
                // the reverse entry itself is kept after the removal.
                if (RuntimeIdControlTypeDictionary.TryGetValue(uniqueId, out int controlType))
                {
                    if (controlTypeRuntimeIdDictionary.ContainsKey(controlType))
                    {
                        var runtimeIdDict = controlTypeRuntimeIdDictionary[controlType];
                        if (runtimeIdDict.ContainsKey(uniqueId))
                        {
                            runtimeIdDict.Remove(uniqueId);
                        }
                    }
                }
            }
            catch (COMException e)
            {
            }
        }

        /// <summary>
        /// Only bumps the modified-element count; no key or map depends on element order, so
        /// nothing else changes.
        /// </summary>
        public void Reorder()
        {
            PageChangeHelper.IncrementCountOfModifiedElements();
        }

        /// <summary>
        /// Looks up the exact key first, prunes elements with no position or that fail to report
        /// one, falls back to fuzzy matching inside the query's control type when nothing survives,
        /// then applies relative-element filters.
        /// </summary>
        public List<IUIAutomationElement> Find(FinderQueryData query)
        {
            List<IUIAutomationElement> foundElements = new List<IUIAutomationElement>();
            try
            {
                // In case of failure, find using control type is the last resort
                string cacheKey = GetCacheKey(query);
                if (cacheKeyToElementMap.ContainsKey(cacheKey))
                {
                    // foundElements is the list stored in cacheKeyToElementMap, not a copy, so the
                    // removals below also prune the cached entry and the caller receives that same
                    // list.
                    foundElements = cacheKeyToElementMap[cacheKey];
                }

                // Walking backward keeps the indexes of unvisited entries valid across RemoveAt.
                for (int i = foundElements.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (IsZeroPosition(foundElements[i]))
                        {
                            foundElements.RemoveAt(i);
                        }
                    }
                    catch (COMException e)
                    {
                        // An element whose rectangle cannot be read is dropped like a
                        // zero-position one.
                        foundElements.RemoveAt(i);
                    }
                }

                if (!foundElements.Any())
                {
                    if (controlTypeRuntimeIdDictionary.ContainsKey(query.ControlType))
                    {
                        var elementsWithCommonControlType = controlTypeRuntimeIdDictionary[query.ControlType];
                        var elementsWithCommonControlTypeList = elementsWithCommonControlType.Values.ToList();
                        // The first pass demands a partial automation id match before anything
                        // else; the second drops that gate, so it only adds elements whose name
                        // matches exactly, ignoring case, while the automation id does not.
                        foundElements = FilterByProperties(true, query, elementsWithCommonControlTypeList);
                        if (!foundElements.Any())
                        {
                            foundElements = FilterByProperties(false, query, elementsWithCommonControlTypeList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only; whatever foundElements held at the failure still goes through the
                // filters below and is returned.
                Log.ErrorFormat("Exception in Shadow UI Find. Exception {0}", ex);
            }
            // This step sits outside the try, so an exception while walking parents or siblings
            // reaches the caller. Filters only narrow: if none of, say, three found elements
            // passes, all three are returned unfiltered.
            if (query.Filters?.Count > 0)
            {
                List<IUIAutomationElement> filteredElements = new List<IUIAutomationElement>();
                filteredElements = FilterByAdditionalProperties(foundElements, query.Filters);

                if (filteredElements.Count != 0)
                {
                    foundElements = filteredElements;
                }
            }
            return foundElements;
        }

        /// <summary>
        /// Find any UIElement with given CSS rules.
        /// </summary>
        /// <param name="query">A list properties with the values to be searched for each corresponding property.</param>
        /// <returns></returns>
        public List<IUIAutomationElement> FindElementsUsingCss(FinderQueryData query)
        {
            // Survivors are keyed by unique runtime id, so the same element reached twice
            // collapses to one entry and elements without an id are dropped.
            IDictionary<string, IUIAutomationElement> filteredDictionary = new Dictionary<string, IUIAutomationElement>();
            try
            {
                if (query.Attributes is null)
                {
                    Log.Debug("Query Attributes are null in Find using CSS.Returning empty list");
                    // An empty attribute list also ends with an empty result, because the loop
                    // never fills the dictionary.
                    return filteredDictionary.Values.ToList();
                }
                for (var i = 0; i < query.Attributes.Count; i++)
                {
                    AdditionalProperty attribute = query.Attributes[i];
                  

                    List<IUIAutomationElement> filteredList = new List<IUIAutomationElement>();
                    // The first attribute searches every cached element of the query's control
                    // type; each later attribute searches only the survivors of the one before.
                    // For attributes a then b: a matches 5 elements, b is tested on those 5 and
                    // keeps 2, so 2 are returned.
                    if (filteredDictionary.Count == 0)
                    {
                        filteredList = FindByType(attribute.attribute, attribute.value, attribute.type, query);
                    }
                    else
                    {
                        filteredList = FindByType(attribute.attribute, attribute.value, attribute.type, query, filteredDictionary.Values.ToList());
                    }

                    if (filteredList.Count == 0)
                    {
                        // Any attribute that matches nothing ends the search with an empty result;
                        // later attributes are not evaluated.
                        return new List<IUIAutomationElement>();
                    }

                    // Cleared only after the new list was built from it, so the next attribute
                    // sees just this round's survivors.
                    filteredDictionary.Clear();

                    foreach (var element in filteredList)
                    {
                        string uniqueId = CommonUtil.CreateUniqueId(CommonUtil.GetPropertyValue(UIPropertyKey.UIA_RuntimeIdPropertyId, element));
                        if (uniqueId != null)
                        {
                            filteredDictionary[uniqueId] = element;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception in Shadow UI Find using CSS. Exception {0}", ex);
                // The attributes not yet evaluated may not match, so no partial result is returned.
                filteredDictionary.Clear();
            }

            return filteredDictionary.Values.ToList();
        }

        /// <summary>
        /// Keeps elements that pass CompareProperties and have a position, scanning backward so the
        /// result comes out in reverse input order. A COMException removes the element from the
        /// passed list; Find passes a fresh ToList copy, so the cache itself is untouched.
        /// </summary>
        private List<IUIAutomationElement> FilterByProperties(bool filterByAutomationId, FinderQueryData query, List<IUIAutomationElement> automationElements)
        {
            List<IUIAutomationElement> elements = new List<IUIAutomationElement>();
            for (var i = automationElements.Count - 1; i >= 0; i--)
            {
                try
                {
                    IUIAutomationElement element = automationElements[i];

                    if (CompareProperties(filterByAutomationId, element, query))
                    {
                        if (IsZeroPosition(element))
                        {
                            continue;
                        }
                        elements.Add(element);
                    }
                }
                catch (COMException)
                {
                    automationElements.RemoveAt(i);
                    Log.Error("Com exception while trying to find elements");
                }
            }
            return elements;
        }

        /// <summary>
        /// Returns a copy of every cached element of the query's control type with no position or
        /// property check; empty when the type is absent.
        /// </summary>
        public List<IUIAutomationElement> FindByControlType(FinderQueryData query)
        {
            List<IUIAutomationElement>  foundElement = new List<IUIAutomationElement>();
            if (controlTypeRuntimeIdDictionary.TryGetValue(query.ControlType, out Dictionary<string, IUIAutomationElement> runtimeIdDict))
            {
                foundElement = runtimeIdDict.Values.ToList();
            }
            return foundElement;
        }

        /// <summary>
        /// With no filteredList, the candidates are all cached elements of query.ControlType, or
        /// none when that type is absent. An element is kept if CSSHelper.IsMatch accepts it and it
        /// has a position; exceptions are not caught here and land in FindElementsUsingCss's catch.
        /// </summary>
        private List<IUIAutomationElement> FindByType(string property, string value, string type, FinderQueryData query, List<IUIAutomationElement> filteredList = null)
        {
            List<IUIAutomationElement> elements = new List<IUIAutomationElement>();
            if (filteredList is null && controlTypeRuntimeIdDictionary.ContainsKey(query.ControlType))
            {
                filteredList = controlTypeRuntimeIdDictionary[query.ControlType].Values.ToList();
            }
            if (filteredList != null)
            {
                foreach (var element in filteredList)
                {
                    if (CSSHelper.IsMatch(property, value, type, element) && !IsZeroPosition(element))
                    {
                        elements.Add(element);
                    }
                }
            }
            
            return elements;
        }

        /// <summary>
        /// Scans cached elements type by type in ControlTypeData.controlTypeList order, each type's
        /// elements backward, and returns a CultureInfo for the first positioned element reporting
        /// a non-zero culture. Only the culture property is handled: any other name scans
        /// everything and returns null. An unexpected exception returns the boxed int 0, so callers
        /// get one of three result kinds.
        /// </summary>
        public object GetPropertyInfo(string property)
        {
            try
            {
                foreach (int controlType in ControlTypeData.controlTypeList)
                {
                    if (controlTypeRuntimeIdDictionary.ContainsKey(controlType))
                    {
                        var runtimeIdDict = controlTypeRuntimeIdDictionary[controlType];
                        var elements = runtimeIdDict.Values.ToList();
                        for (var i = elements.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                IUIAutomationElement element = elements[i];
                                if (IsZeroPosition(element))
                                {
                                    continue;
                                }

                                if (property.Equals(TaldabexConstants.PROPERTIES.UIA_CulturePropertyId.ToString()))
                                {
                                    var culture = element.CurrentCulture;
                                    if (culture != 0)
                                    {
                                        // Passing false builds the culture from its default
                                        // settings rather than the current user's overrides.
                                        var cultureInfo = new System.Globalization.CultureInfo(culture, false);
                                        Log.DebugFormat("CurrentCulture : {0} - {1} - {2} ", culture, cultureInfo.Name, cultureInfo.DisplayName);
                                        return cultureInfo;
                                    }
                                }
                            }
                            catch (COMException)
                            {
                                // Removes from the local copy only; the cache keeps the element.
                                elements.RemoveAt(i);
                            }
                        }
                        
                    }

                }
                return null;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception in getting property info. Exception {0}", ex);
                return 0;
            }
        }

        /// <summary>
        /// True when the name matches exactly ignoring case, or when both name and automation id
        /// partially match; with filterByAutomationId the automation id must partially match first.
        /// Example: query Name "Save", AutomationId "btnSave", element Name "save", AutomationId
        /// "x1": the first pass rejects it because "x1" is under half of "btnSave" and scores 0,
        /// the second accepts it on the case-insensitive name.
        /// </summary>
        private bool CompareProperties(bool filterByAutomationId, IUIAutomationElement element, FinderQueryData query)
        {
            if (filterByAutomationId && !PartialMatch(query.AutomationId, CommonUtil.GetPropertyValue(UIPropertyKey.UIA_AutomationIdPropertyId, element).ToString()))
            {
                return false;
            }
            var elementName = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_NamePropertyId, element).ToString();
            var elementAutomationId = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_AutomationIdPropertyId, element).ToString();
            if (query.Name.Equals(elementName, StringComparison.OrdinalIgnoreCase) || (PartialMatch(query.Name, elementName) && PartialMatch(query.AutomationId, elementAutomationId))) 
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Must keep the same order and separator as GetCacheKey or exact lookups in Find never
        /// hit. A null read renders as empty text in the interpolation, giving a key such as
        /// "T--Button-OK" with T the control type number.
        /// </summary>
        private string GetConstructedKey(IUIAutomationElement element)
        {
            var controlType = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_ControlTypePropertyId, element);
            var automationId = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_AutomationIdPropertyId, element);
            var className = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_ClassNamePropertyId, element);
            var name = CommonUtil.GetPropertyValue(UIPropertyKey.UIA_NamePropertyId, element);
            return $"{controlType}-{automationId}-{className}-{name}";
        }

        /// <summary>
        /// Same layout as GetConstructedKey; control type is an int here and an object there, so
        /// both must render to the same digits for a hit.
        /// </summary>
        private string GetCacheKey(FinderQueryData query)
        {
            var controlType = query.ControlType;
            var automationId = query.AutomationId;
            var className = query.ClassName;
            var name = query.Name;
            // controlType(Int) + automationId + className + name
            return $"{controlType}-{automationId}-{className}-{name}";
        }

        // Optimized version using dictionary for memoization
        private bool PartialMatch(string queryProperty, string elementProperty)
        {

            // Both empty counts as a match, one empty as a miss; a query with no automation id
            // matches only elements whose automation id is also null or empty.
            if (string.IsNullOrEmpty(queryProperty) && string.IsNullOrEmpty(elementProperty))
            {
                return true;
            }
            if (string.IsNullOrEmpty(queryProperty) || string.IsNullOrEmpty(elementProperty))
            {
                return false;
            }

            int longestCommonSubstringLength = 0;

            // The longer string goes first as str1, which the length shortcut in
            // LongestCommonSubstringLength relies on; on equal lengths the element string goes
            // first.
            if (queryProperty.Length > elementProperty.Length)
            {
                longestCommonSubstringLength = LongestCommonSubstringLength(queryProperty, elementProperty);
            }
            else
            {
                longestCommonSubstringLength = LongestCommonSubstringLength(elementProperty, queryProperty);
            }

            // Integer percentage of the query length. Query "Submit" against "SubmitButton" shares
            // 6 characters, 6 * 100 / 6 = 100, a match; query "Save" against "SaveDocumentAs"
            // scores 0 because 4 is under half of 14, so the substring is never measured.
            int matchPercentage = longestCommonSubstringLength * 100 / queryProperty.Length;
            if (matchPercentage >= MinPercentageMatchNeeded)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dynamic-programming longest common substring in O(n·m) time and memory; callers pass the
        /// longer string first.
        /// </summary>
        private int LongestCommonSubstringLength(string str1, string str2)
        {
            int str1Length = str1.Length;
            int str2Length = str2.Length;
            // Half of str1, rounded down; a shorter str2 is reported as length 0 without comparing
            // characters.
            var minSubstrRequired = str1Length / 2;
            string cacheKey = $"{str1}:{str2}";
            // Equal strings return their length directly, without touching the memo.
            if (str1.Equals(str2))
            {
                return str1Length;
            }

            if (str2Length < minSubstrRequired)
            {
                return 0;
            }
            // Checked only after the shortcuts, so only computed lengths are ever stored.
            bool hasValue = LongestSubstringCache.TryGetValue(cacheKey, out int value);

            if (hasValue)
            {
                return value;
            }

            int[,] matrix = new int[str1Length + 1, str2Length + 1];
            int maxLength = 0;

            for (int i = 1; i <= str1Length; i++)
            {
                for (int j = 1; j <= str2Length; j++)
                {
                    if (str1[i - 1] == str2[j - 1])
                    {
                        // matrix[i, j] is the length of the common run ending at str1[i-1] and
                        // str2[j-1]; a mismatch resets it to 0, and the longest run seen is the
                        // answer. "SubmitButton" and "Submit" reach 6 at i = 6, j = 6.
                        matrix[i, j] = matrix[i - 1, j - 1] + 1;
                        maxLength = Math.Max(maxLength, matrix[i, j]);
                    }
                    else
                    {
                        matrix[i, j] = 0;
                    }
                }
            }

            LongestSubstringCache.Add(cacheKey, maxLength);
            return maxLength;
        }

        /// <summary>
        /// Splits filters into parent ("p_"), previous-sibling ("ps_") and next-sibling ("ns_")
        /// groups by attribute prefix and keeps the elements whose relatives, found with the
        /// control view walker, match enough of them.
        /// </summary>
        private List<IUIAutomationElement> FilterByAdditionalProperties(List<IUIAutomationElement> foundElements, List<AdditionalProperty> Filters)
        {
            IUIAutomationTreeWalker walker = AutomationUtil.GetAutomation().ControlViewWalker;
            List<IUIAutomationElement> filteredElements = new List<IUIAutomationElement>();
            var propertyGroups = new Dictionary<string, List<AdditionalProperty>>
            {
                { "p_", new List<AdditionalProperty>() },
                { "ps_", new List<AdditionalProperty>() },
                { "ns_", new List<AdditionalProperty>() }
            };


            // "ps_" does not start with "p_", so each filter lands in at most one group; filters
            // with any other prefix are ignored.
            foreach (var filter in Filters)
            {
                string axis = filter.attribute;
                foreach (var key in propertyGroups.Keys)
                {
                    if (axis.StartsWith(key))
                    {
                        propertyGroups[key].Add(filter);
                    }
                }
            }

            var p_ = propertyGroups["p_"];
            var ps_ = propertyGroups["ps_"];
            var ns_ = propertyGroups["ns_"];

            foreach (var element in foundElements)
            {
                if (MatchesAnyGroupCriteria(element, walker, propertyGroups))
                {
                    filteredElements.Add(element);
                }
            }


            return filteredElements;
        }

        /// <summary>
        /// An element passes when its parent, next sibling or previous sibling matches at least two
        /// filters of its group, since each count must exceed 1. Relatives are fetched in that
        /// order and the rest are skipped once one passes; an empty group never passes.
        /// </summary>
        private bool MatchesAnyGroupCriteria(IUIAutomationElement element, IUIAutomationTreeWalker walker, Dictionary<string, List<AdditionalProperty>> propertyGroups)
        {
            // Directly calculate match counts and check thresholds without separate flags
            if (CountMatches(propertyGroups["p_"], walker.GetParentElement(element)) > 1) return true;    // Parent properties
            if (CountMatches(propertyGroups["ns_"], walker.GetNextSiblingElement(element)) > 1) return true;    // Next sibling properties
            if (CountMatches(propertyGroups["ps_"], walker.GetPreviousSiblingElement(element)) > 1) return true; // Previous sibling properties

            return false;
        }

        /// <summary>
        /// A missing relative, such as a first child's previous sibling, counts 0. The runtime id
        /// is read once for the relative and reused for every filter.
        /// </summary>
        private int CountMatches(List<AdditionalProperty> additionalProperties, IUIAutomationElement element)
        {
            if (element is null)
            {
                return 0;
            }

            int count = 0;

            QueryUIAutomationElement queryElement = new QueryUIAutomationElement(element);
            
            
            foreach (var filter in additionalProperties)
            {
                queryElement.filter = filter;
                // The attribute name picks the property by substring, so "p_control_type" compares
                // control type, "ns_name" compares name and "ps_automation_id" compares automation
                // id.
                if (queryElement.filter.attribute.Contains("_control_type") &&
                    IsMatching(queryElement, UIPropertyKey.UIA_ControlTypePropertyId))
                {
                    count++;
                }

                if (queryElement.filter.attribute.Contains("_name") &&
                    IsMatching(queryElement, UIPropertyKey.UIA_NamePropertyId))
                {
                    count++;
                }

                if (queryElement.filter.attribute.Contains("_automation_id") &&
                    IsMatching(queryElement, UIPropertyKey.UIA_AutomationIdPropertyId))
                {
                    count++;
                }
            }
            return count;
        }

        private bool IsMatching(QueryUIAutomationElement queryElement, int uiPropertyKey)
        {
            // The property is read through ElementPropertiesCache by runtime id and compared with
            // the filter value using Equals; a null result is a miss.
            return ElementPropertiesCache.Instance().Get(uiPropertyKey, queryElement.elementRuntimeId,queryElement.element)?.Equals(queryElement.filter.value) ?? false;
        }

        /// <summary>
        /// Bundles a relative with its runtime id so CountMatches can swap in one filter at a time
        /// without re-reading the id.
        /// </summary>
        private class QueryUIAutomationElement 
        {
            public IUIAutomationElement element;
            public AdditionalProperty filter;
            public string elementRuntimeId;
            public QueryUIAutomationElement(IUIAutomationElement element)
            {
                this.element = element;
                this.elementRuntimeId = CommonUtil.CreateUniqueId((Array) CommonUtil.GetPropertyValue(UIPropertyKey.UIA_RuntimeIdPropertyId, element));
            }
        }
    
}
}
