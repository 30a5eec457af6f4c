using System;

namespace CalbeFen.Helper
{
    public class GuidHelper
    {
        public static string Long()
        {
            return Guid.NewGuid().ToString();
        }

        public static string Short()
        {
            // The first 8 hex characters of a GUID, so collisions are far more likely than with
            // full GUIDs.
            return Guid.NewGuid().ToString().Substring(0,8);
        }
    }
}
