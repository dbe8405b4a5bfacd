/*
 * Reports whether the running process's name, which has no extension, equals NAME.
 */
using System.Diagnostics;

namespace Codice.Client.Common
{
    public static class UnityCloudDriveProcess
    {
        public static bool IsCurrent()
        {
            return Process.GetCurrentProcess().ProcessName == NAME;
        }

        const string NAME = "unityvcstray";
    }
}
