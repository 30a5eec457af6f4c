/*
 * Carries the search criteria for one element query as settable properties, with no behavior; its
 * two AdditionalProperty lists hold extra attribute and filter conditions.
 */
using CalbeFen.Contract;
using System.Collections.Generic;
namespace ZalsaNor.Finder.Shadowui
{
  public  class FinderQueryData
    {
        public int ControlType { get; set; }

        public string AutomationId { get; set; }

        public string ClassName { get; set; }

        public string Name { get; set; }

        public string HelpText { get; set; }

        public bool IsDisplaySelectorFlow { get; set; }

        public List<AdditionalProperty> Attributes { get; set; }

        public List<AdditionalProperty> Filters { get; set; }

    }
}
