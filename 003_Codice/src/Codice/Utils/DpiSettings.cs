/*
 * Sets the current process's DPI awareness on Windows and does nothing on other platforms.
 * MakeProcessDpiAware requests system-level awareness through SetProcessDpi. That method checks at
 * run time whether shcore.dll exports SetProcessDpiAwareness, using LoadLibrary and
 * GetProcAddress. If the export exists it calls it; otherwise it falls back to the older user32
 * SetProcessDPIAware. Any exception is logged instead of propagated.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

using Codice.LogWrapper;

namespace Codice.Utils
{
    public static class DpiSettings
    {
        [DllImport("user32.dll", SetLastError=true)]
        static extern bool SetProcessDPIAware();

        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(DpiAwareness value);

        /// <summary>
        /// Always asks for system-wide awareness; the other awareness levels are not reachable
        /// through the public API.
        /// </summary>
        public static void MakeProcessDpiAware()
        {
            SetProcessDpi(DpiAwareness.Process_System_DPI_Aware);
        }

        static void SetProcessDpi(DpiAwareness awareness)
        {
            // Returning early on non-Windows platforms means none of the user32, shcore or
            // kernel32 entry points is ever bound there.
            if (!PlatformIdentifier.IsWindows())
                return;

            try
            {
                // we only set SetProcessDpiAwareness on Windows 8.1 or later, since
                // if we try to call it on Windows 7 or less it will crash the app

                if (DoesWin32MethodExist("shcore.dll", "SetProcessDpiAwareness"))
                {
                    mLog.DebugFormat("Calling SetProcessDpiAwareness: {0}", awareness);
                    SetProcessDpiAwareness(awareness);
                    // Returning here means only one of the two native APIs is called per
                    // invocation.
                    return;
                }

                // fallback to set process as DPI aware for Windows 7
                mLog.Debug("Calling SetProcessDPIAware");
                SetProcessDPIAware();
            }
            catch (Exception e)
            {
                // A failing P/Invoke, such as DllNotFoundException or EntryPointNotFoundException,
                // ends up here, so startup continues without DPI changes.
                mLog.ErrorFormat("Cannot set DPI settings: {0}", e.Message);
            }
        }

        [SecurityCritical]
        internal static bool DoesWin32MethodExist(string moduleName, string methodName)
        {
            IntPtr moduleHandle = LoadLibrary(moduleName);
            try
            {
                // LoadLibrary returns zero when the module cannot be found or loaded, and that
                // case is reported as the method being unavailable.
                if (moduleHandle == IntPtr.Zero)
                {
                    mLog.WarnFormat("LoadLibrary failed. API must not be available {0}", methodName);
                    return false;
                }

                IntPtr methodAddress = GetProcAddress(moduleHandle, methodName);
                return (methodAddress != IntPtr.Zero);
            }
            finally
            {
                FreeLibrary(moduleHandle);
            }
        }

        [DllImport("kernel32.dll",
            EntryPoint = "LoadLibrary",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libFilename);

        [DllImport("kernel32.dll",
            EntryPoint = "FreeLibrary",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Export names are ANSI-only, so CharSet.Ansi with ExactSpelling stops the marshaller from
        /// appending A/W suffixes, and BestFitMapping=false blocks lossy character substitution.
        /// </summary>
        [DllImport("kernel32.dll",
            EntryPoint = "GetProcAddress",
            CharSet = CharSet.Ansi,
            BestFitMapping = false,
            ExactSpelling = true,
            SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string methodName);

        static ILog mLog = LogManager.GetLogger("DPISettings");

        // it seems it's a thing in Windows AKA:
        // SetProcessDpiAwareness(PROCESS_SYSTEM_DPI_AWARE);
        private enum DpiAwareness
        {
            /// <summary>
            /// These values are marshalled as int directly to the native call, so they must keep
            /// matching the native enumeration numbers.
            /// </summary>
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2
        }
    }
}
