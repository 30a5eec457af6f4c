using Newtonsoft.Json;
using System;

namespace CalbeFen.Contract
{
    /// <summary>
    /// Per-application settings held as strings. The boolean getters treat null or whitespace as
    /// false, but Boolean.Parse throws on any other text that is not "true" or "false".
    /// </summary>
    public class NativeAppId
    {
        public string LiveEdit { get; set; }
        public string ProcessName { get; set; }
        public string Class { get; set; }

        //comma separated algorithm types
        public string EditorElementSelectorAlgo { get; set; }
        public string HigherScaleAlgo { get; set; }
        public string AccessibilityType { get; set; }
        public string CVTrainingDataTreeWalk { get; set; }
        public string SapScriptingType { get; set; }
        public string EditorEngagerType { get; set; }
        public string[] WindowTitlesToExclude { get; set; }
        public string TreeTraversalPicker { get; set; }
        public string DisableAccessibilityAdjustment { get; set; }
        public string IsJavaCustomScalingRequired { get; set; }
        public string IgnoreStructureChangeEvent { get; set; }
        public string TreeDepthLevel { get; set; }
        public string FilterUnImportantElements { get; set; }
        public string UseDataItemCheckForExcel { get; set; }

        public string GetEditorElementSelectorAlgo()
        {
            // The tree-traversal picker overrides any configured selector algorithm and yields
            // "none".
            if (IsTreeTraversalPicker())
            {
                return "none";
            }
            else if (String.IsNullOrWhiteSpace(EditorElementSelectorAlgo)) {
                return "";
            }
            return EditorElementSelectorAlgo;
        }

        public bool GetHigherScaleAlgo()
        {
            return !String.IsNullOrWhiteSpace(HigherScaleAlgo) && Boolean.Parse(HigherScaleAlgo);
        }

        public bool GetDisableAccessibilityAdjustment()
        {
            return !String.IsNullOrWhiteSpace(DisableAccessibilityAdjustment) && Boolean.Parse(DisableAccessibilityAdjustment);
        }

        /// <summary>
        /// Unlike the other getters, this one has no blank check, so a null or empty LiveEdit
        /// throws.
        /// </summary>
        public bool IsLiveEdit()
        {
            return Boolean.Parse(LiveEdit);
        }

        public string GetAccessibilityType()
        {
            // Defaults to "uiautomation"; any configured value is trimmed and lower-cased.
            return String.IsNullOrWhiteSpace(AccessibilityType) ? "uiautomation" : AccessibilityType.Trim().ToLowerInvariant();
        }

        public string GetTreeWalkForCVTrainingData()
        {
            return String.IsNullOrWhiteSpace(CVTrainingDataTreeWalk) ? "" : CVTrainingDataTreeWalk;
        }

        public string GetSapScriptingType()
        {
            return String.IsNullOrWhiteSpace(SapScriptingType) ? "SAPGUI" : SapScriptingType;
        }

        public string GetEditorEngagerType()
        {
            return String.IsNullOrWhiteSpace(EditorEngagerType) ? "" : EditorEngagerType;
        }

        public bool IsTreeTraversalPicker() 
        {
            return !String.IsNullOrWhiteSpace(TreeTraversalPicker) && Boolean.Parse(TreeTraversalPicker);
        }

        public bool IsJavaCustomScalingConfigRequired()
        {
            return !String.IsNullOrWhiteSpace(IsJavaCustomScalingRequired) && Boolean.Parse(IsJavaCustomScalingRequired);
        }

        public bool IgnoreStructureChangeEventConfig()
        {
             return !String.IsNullOrWhiteSpace(IgnoreStructureChangeEvent) && Boolean.Parse(IgnoreStructureChangeEvent);
        }

        public int TreeDepthLevelConfig()
        {
            // A blank value gives depth 0; any other non-numeric text makes Int32.Parse throw.
            return String.IsNullOrWhiteSpace(TreeDepthLevel) ? 0 : Int32.Parse(TreeDepthLevel);
        }

        public bool FilterUnImportantElementsConfig()
        {
            return !String.IsNullOrWhiteSpace(FilterUnImportantElements) && Boolean.Parse(FilterUnImportantElements);
        }

        public bool UseDataItemCheckForExcelConfig()
        {
            return !String.IsNullOrWhiteSpace(UseDataItemCheckForExcel) && Boolean.Parse(UseDataItemCheckForExcel);
        }

    }

}
