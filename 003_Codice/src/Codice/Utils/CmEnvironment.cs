/*
 * Supplies the machine and user names for the program. A non-null OverridenMachineName replaces
 * the real machine name, and setting it back to null restores the Environment value.
 */
using System;

namespace Codice.Utils
{
    public static class CmEnvironment
    {
        public static string MachineName
        {
            get
            {
                if (OverridenMachineName != null)
                    return OverridenMachineName;
                return Environment.MachineName;
            }
        }

        public static string UserName
        {
            get
            {
                return Environment.UserName;
            }
        }

        public static string OverridenMachineName { get; set; }
    }
}
