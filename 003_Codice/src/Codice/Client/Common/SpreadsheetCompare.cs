/*
 * Decides whether a spreadsheet diff on Windows should go to the system's spreadsheet comparison
 * executable. The file must be a binary .xls or .xlsx revision, no user tool may already claim its
 * extension, and the executable must be found. Each check returns false as soon as it fails, with
 * the executable lookup last.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class SpreadsheetCompare
    {
        public static bool ShouldUseDefaultXlsxTool(ToolData[] tools, EnumRevisionType type, string file)
        {
            if (!PlatformIdentifier.IsWindows())
                return false;

            if (type != EnumRevisionType.enBinaryFile)
                return false;

            if (string.IsNullOrEmpty(file))
                return false;

            string fileName = Path.GetFileName(file);

            if (!ToolExtensionMatcher.IsMatch(fileName, ".xls;.xlsx")) //$NON-NLS-1$
                return false;

            if (IsToolConfiguredForFile(tools, fileName))
                return false;

            if (!GetSpreadsheetCompare.FoundSpreadsheetCompareExe())
                return false;

            return true;
        }

        static bool IsToolConfiguredForFile(ToolData[] tools, string fileName)
        {
            if (tools == null)
                return false;

            // Path.GetExtension keeps the leading dot, so configured extensions must include it.
            // "Book.XLSX" gives ".XLSX", which matches a ".xlsx" entry because the comparison
            // ignores case.
            string extension = Path.GetExtension(fileName);
            foreach (ToolData tool in tools)
            {
                if (ContainsFileExtension(tool.FileExtensions, extension))
                    return true;
            }
            return false;
        }

        static bool ContainsFileExtension(string toolExtensions, string extension)
        {
            foreach (string ext in toolExtensions.Split(';'))
            {
                if (ext.Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
