/*
 * Treats two SAPElementTree nodes as equal when they wrap the same GuiComponent reference, and
 * hashes them by that component.
 */
using System.Collections.Generic;

namespace ZalsaNor
{
    public class SAPGUIComponentComparer : IEqualityComparer<SAPElementTree>
    {
        public bool Equals(SAPElementTree x, SAPElementTree y)
        {
            return x.GetElement() == y.GetElement();
        }

        public int GetHashCode(SAPElementTree obj)
        {
            return obj.GetElement().GetHashCode();
        }
    }

}
