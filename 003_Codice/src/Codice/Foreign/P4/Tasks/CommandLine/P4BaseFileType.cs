/*
 * Base file types as bit flags. Unspecified is zero, and ParseFStatHeadType leaves it when the
 * base name matches no member.
 */
using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    [Flags]
    public enum P4BaseFileType
    {
        Unspecified = 0x0000,
        Text = 0x0001,
        Binary = 0x0002,
        Symlink = 0x0004,
        Apple = 0x0008,
        Resource = 0x0010,
        Unicode = 0x0020,
        UTF16 = 0x0040,
        UTF8 = 0x0080
    }
}
