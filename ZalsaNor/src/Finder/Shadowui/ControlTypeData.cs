/*
 * Six numeric control type ids held in one static, publicly writable list.
 */
using System.Collections.Generic;

namespace ZalsaNor.Finder.Shadowui
{
    class ControlTypeData
    {

        public static List<int> controlTypeList = new List<int>() { 50000, 50008, 50007, 50009, 50010, 50011 };

    }
}
