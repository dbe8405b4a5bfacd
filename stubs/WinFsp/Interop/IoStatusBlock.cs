// Stand-in for Fsp.Interop.IoStatusBlock of the WinFsp .NET layer (a Windows file-system driver
// that no registry serves): the status and information pair of an I/O request.
using System;

namespace Fsp.Interop
{
    public struct IoStatusBlock
    {
        public Int32 Status;
        public IntPtr Information;
    }
}
