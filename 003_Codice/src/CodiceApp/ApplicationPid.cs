/*
 * Returns the current process id as a decimal string.
 */
using System.Diagnostics;
using System.Management;

namespace CodiceApp
{
    public static class ApplicationPid
    {
        public static string GetPid()
        {
            return Process.GetCurrentProcess().Id.ToString();
        }
    }
}
