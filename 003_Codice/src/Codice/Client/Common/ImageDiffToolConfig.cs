/*
 * Supplies a diff tool entry that maps every file extension of binary files to the built-in tool
 * marker.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class ImageDiffToolConfig
    {
        public const string INTERNAL_BUILTIN_TOOL = "$internal_builtin_tool";

        internal static DiffToolData GetBuiltInTool()
        {
            return new DiffToolData
            {
                FileExtensions = "*",
                FileType = EnumRevisionType.enBinaryFile,
                Tools = new string[] { INTERNAL_BUILTIN_TOOL }
            };
        }
    }
}
