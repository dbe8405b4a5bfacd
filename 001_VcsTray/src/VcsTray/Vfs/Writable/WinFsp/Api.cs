/*
 * Loads the WinFsp native library that matches the process bitness and binds its directory-entry
 * export to a delegate. It then wraps that delegate for adding one entry or for ending a listing.
 * The static constructor runs LoadDll and then LoadProto, so _FspFileSystemAddDirInfo is set
 * before any wrapper can run. If the library or the export cannot be found, the exception surfaces
 * as a TypeInitializationException on the first use of Api.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace VcsTray.Vfs.Writable.WinFsp
{

    [System.Reflection.Obfuscation(Exclude = true)]
    internal static class Api
    {
        #region Proto
        /// <summary>
        /// GetEntryPoint looks up each export by its delegate type's name, so every delegate here
        /// must be named exactly like its native export.
        /// </summary>
        internal struct Proto
        {
            /// <summary>
            /// Cdecl matches the native calling convention, and U1 marshals the result as a
            /// one-byte boolean.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            internal delegate bool FspFileSystemAddDirInfo(
                [In] IntPtr DirInfo,
                [In] IntPtr Buffer,
                [In] UInt32 Length,
                [Out] out UInt32 PBytesTransferred);
        }
        #endregion

        #region Constructor
        static Api()
        {
            LoadProto(LoadDll());
        }
        #endregion

        #region Kernel32 Interop
        [DllImport("kernel32.dll", SetLastError = true,
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibraryW(
            [MarshalAs(UnmanagedType.LPWStr)] String DllName);
        [DllImport("kernel32.dll", SetLastError = true,
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GetProcAddress(
            IntPtr hModule,
            [MarshalAs(UnmanagedType.LPStr)] String lpProcName);

        #endregion

        #region Library Entry Points
        /// <summary>
        /// Binds the export named after T. The cast goes through object because a Delegate cannot
        /// be cast straight to an unconstrained generic T.
        /// </summary>
        private static T GetEntryPoint<T>(IntPtr Module)
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(
                GetEntryPointPtr(Module, typeof(T).Name), typeof(T));
        }

        /// <summary>
        /// First loads the DLL by its bare name through the normal DLL search. Only if that fails
        /// is InstallDir read from the registry and the DLL loaded from its bin folder. An 8-byte
        /// IntPtr means a 64-bit process, so the x64 DLL and the WOW6432Node key are chosen.
        /// </summary>
        private static IntPtr LoadDll()
        {
            string MsiDir = null;
            string Dll = (8 == IntPtr.Size) ? "winfsp-x64.dll" : "winfsp-x86.dll";
            string RegPath = (8 == IntPtr.Size) ?
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp" : @"HKEY_LOCAL_MACHINE\Software\WinFsp";
            IntPtr Module = LoadLibraryW(Dll);
            if (IntPtr.Zero == Module)
            {
                MsiDir = Registry.GetValue(RegPath, "InstallDir", null) as string;
                if (null != MsiDir)
                {
                    MsiDir = Path.Combine(MsiDir, Path.Combine("bin", Dll));
                    Module = LoadLibraryW(MsiDir);
                }
                // Module is still zero here when InstallDir is absent or the full-path load also
                // failed.
                if (IntPtr.Zero == Module)
                    throw new DllNotFoundException("cannot load " + Dll);
            }
            return Module;
        }

        /// <summary>
        /// Throwing here makes a missing export fail during type initialization rather than at the
        /// first native call.
        /// </summary>
        private static IntPtr GetEntryPointPtr(IntPtr Module, String Name)
        {
            IntPtr Func = GetProcAddress(Module, Name);
            if (IntPtr.Zero == Func)
                throw new EntryPointNotFoundException("cannot get entry point " + Name);
            return Func;
        }
        #endregion

        #region Proto Dispatch
        static void LoadProto(IntPtr Module)
        {
            _FspFileSystemAddDirInfo = GetEntryPoint<Proto.FspFileSystemAddDirInfo>(Module);
        }
        #endregion

        #region FspFileSystemAddDirInfo
        /// <summary>
        /// Pins the caller's DirInfo so the pointer handed to native code stays valid for the whole
        /// call.
        /// </summary>
        internal static unsafe bool FspFileSystemAddDirInfo(
                ref DirInfo DirInfo,
                IntPtr Buffer,
                UInt32 Length,
                out UInt32 PBytesTransferred)
        {
            fixed (DirInfo * PDirInfo = &DirInfo)
            {
                return _FspFileSystemAddDirInfo(
                    (IntPtr)PDirInfo,
                    Buffer,
                    Length,
                    out PBytesTransferred);
            }
        }
        internal static bool FspFileSystemEndDirInfo(
                IntPtr Buffer,
                UInt32 Length,
                out UInt32 PBytesTransferred)
        {
            // Passes a null entry pointer to the same export, which marks the end of the listing
            // instead of adding an entry.
            return _FspFileSystemAddDirInfo(IntPtr.Zero, Buffer, Length, out PBytesTransferred);
        }
        internal static Proto.FspFileSystemAddDirInfo _FspFileSystemAddDirInfo;
        #endregion
    }
}
