/*
 * Answers which OS and architecture the process runs on, caching each answer in a pair of static
 * fields: an initialized flag and the value. Each pair is filled from RuntimeInformation on the
 * first call. The testing helpers overwrite these caches so later calls return a forced OS without
 * querying the runtime.
 */
using System;
using System.Runtime.InteropServices;

namespace Codice.Utils
{
    public class PlatformIdentifier
    {
        static bool bIsWindowsInitialized = false;
        static bool bIsWindows = false;

        static bool bIsMacInitialized = false;
        static bool bIsMac = false;

        static bool bIsLinux = false;
        static bool bIsLinuxInitialized = false;

        static bool bIsArm64Initialized = false;
        static bool bIsArm64 = false;

        /// <summary>
        /// Each Is* method computes its answer once and then reuses the cached value. The fields
        /// have no locking, so concurrent first calls may both query the runtime, and both get the
        /// same answer.
        /// </summary>
        public static bool IsWindows()
        {
            if (bIsWindowsInitialized)
                return bIsWindows;

            bIsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            bIsWindowsInitialized = true;
            return bIsWindows;
        }

        public static bool IsLinux()
        {
            if (bIsLinuxInitialized)
                return bIsLinux;

            bIsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            bIsLinuxInitialized = true;
            return bIsLinux;
        }

        public static bool IsMac()
        {
            if (bIsMacInitialized)
                return bIsMac;

            bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            bIsMacInitialized = true;
            return bIsMac;
        }

        public static bool IsArm64()
        {
            if (bIsArm64Initialized)
                return bIsArm64;

            bIsArm64 = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            bIsArm64Initialized = true;
            return bIsArm64;
        }

        /// <summary>
        /// Not cached: the Mono.Runtime type lookup runs on every call.
        /// </summary>
        public static bool IsRunningUnderMono()
        {
            Type type = Type.GetType("Mono.Runtime");
            return type != null;
        }

        /// <summary>
        /// Resets the Windows, Mac and Linux caches so the next call queries the runtime again; the
        /// Arm64 cache is left as is.
        /// </summary>
        public static void CleanForTesting()
        {
            bIsWindowsInitialized = false;
            bIsWindows = false;
            bIsMacInitialized = false;
            bIsMac = false;
            bIsLinuxInitialized = false;
            bIsLinux = false;
        }

        public enum OSTypeForTesting
        {
            Windows = 0,
            OSX = 1,
            Linux = 2
        }

        /// <summary>
        /// Marks all three OS caches initialized with only the chosen one true. For example, OSX
        /// makes IsMac true and IsWindows and IsLinux false without asking the runtime.
        /// </summary>
        public static void InitForTesting(OSTypeForTesting os)
        {
            CleanForTesting();
            bIsWindowsInitialized = true;
            bIsMacInitialized = true;
            bIsLinuxInitialized = true;
            switch (os)
            {
                case OSTypeForTesting.Windows:
                    bIsWindows = true;
                    break;
                case OSTypeForTesting.OSX:
                    bIsMac = true;
                    break;
                case OSTypeForTesting.Linux:
                    bIsLinux = true;
                    break;
            }
        }
    }
}
