/*
 * Native-layout directory entry that is filled in and passed by pointer to
 * Api.FspFileSystemAddDirInfo. Size covers the fixed header plus only the used part of the UTF-16
 * name buffer.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Fsp.Interop;

namespace VcsTray.Vfs.Writable.WinFsp
{
    [System.Reflection.Obfuscation(Exclude = true)]
    internal struct DirInfo
    {
        internal const Int32 FileNameBufSize = 255;
        internal static int FileNameBufOffset = (int)Marshal.OffsetOf(typeof(DirInfo), "FileNameBuf");
        internal UInt16 Size;
        internal FileInfo FileInfo;
        internal unsafe fixed Byte Padding[24];
        internal unsafe fixed UInt16 FileNameBuf[FileNameBufSize];
        internal unsafe void SetFileNameBuf(String Value)
        {
            fixed (ushort* TChars = FileNameBuf)
            {
                int Length = (null != Value ? Value.Length : 0);
                if (Length > FileNameBufSize)
                    Length = FileNameBufSize;

                for (int I = 0; Length > I; I++)
                    TChars[I] = Value[I];

                // For example, a 3-character name gives FileNameBufOffset + 6. Names longer than
                // 255 characters are cut to 255, and null leaves Size at the header alone.
                Size = (UInt16)(FileNameBufOffset + Length * 2);
            }
        }
    }
}
