/*
 * Groups Java Access Bridge context info for an element with the contexts labelled previous, next
 * and parent.
 */
using WindowsAccessBridgeInterop;
using CalbeFen.Helper;


// ReSharper disable InconsistentNaming

namespace ZalsaNor.Finder
{
    class ElementLocalityContext
    {
        public AccessibleContextInfo ElementCtx { get; set; }
        public AccessibleContextInfo PreviousElementCtx { get; set; }
        public AccessibleContextInfo NextElementCtx { get; set; }
        public AccessibleContextInfo ParentCtx { get; set; }
    }
}
