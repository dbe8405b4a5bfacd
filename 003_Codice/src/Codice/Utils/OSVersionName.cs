/*
 * Returns the runtime's description of the operating system and the name of its processor
 * architecture, such as X64 or Arm64.
 */
using System.Runtime.InteropServices;

namespace Codice.Utils
{
    public static class OSVersionName
    {
        public static string GetOSVersionName()
        {
            return RuntimeInformation.OSDescription;
        }

        public static string GetOSArchitectureType()
        {
            return RuntimeInformation.OSArchitecture.ToString();
        }
    }
}
