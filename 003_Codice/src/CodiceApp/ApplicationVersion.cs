/*
 * Reports the version of the assembly that contains this code, either as a Version object or as
 * its dotted string.
 */
using System;
using System.Reflection;

namespace CodiceApp
{
    public static class ApplicationVersion
    {
        public static Version GetExecutingAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static string GetExecutingAssemblyVersionString()
        {
            return GetExecutingAssemblyVersion().ToString();
        }
    }
}
