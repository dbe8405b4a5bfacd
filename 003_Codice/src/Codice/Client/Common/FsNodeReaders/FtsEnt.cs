using System;
using System.Runtime.InteropServices;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// The FTSENT of libc fts (fts.h, 64-bit Linux), up to fts_statp; fts_name is stored inline
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FtsEnt
    {
        internal IntPtr Cycle;
        internal IntPtr Parent;
        internal IntPtr Link;
        internal long Number;
        internal IntPtr Pointer;
        internal IntPtr AccPath;
        internal IntPtr Path;
        internal int Errno;
        internal int SymFd;
        internal ushort PathLen;
        internal ushort NameLen;
        internal ulong Ino;
        internal ulong Dev;
        internal ulong NLink;
        internal short Level;
        internal FtsInfo Info;
        internal ushort Flags;
        internal ushort Instr;
        internal IntPtr Statp;

        /// <summary>
        /// Without FTS_NOCHDIR, fts points fts_accpath at the entry's own fts_name.
        /// </summary>
        internal IntPtr Name
        {
            get { return AccPath; }
        }
    }
}
