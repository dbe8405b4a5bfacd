/*
 * Maps a revision type to the file attribute it is shown with: directories get Directory, symbolic
 * links get ReparsePoint, and text, binary and any other type get Normal.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class GetFileAttributes
    {
        internal static FileAttributes FromEnumRevisionType(EnumRevisionType revType)
        {
            switch (revType)
            {
                case EnumRevisionType.enDirectory:
                    return FileAttributes.Directory;
                case EnumRevisionType.enTextFile:
                case EnumRevisionType.enBinaryFile:
                    return FileAttributes.Normal;
                case EnumRevisionType.enSymLink:
                    return FileAttributes.ReparsePoint;
                default:
                    return FileAttributes.Normal;
            }
        }
    }
}
