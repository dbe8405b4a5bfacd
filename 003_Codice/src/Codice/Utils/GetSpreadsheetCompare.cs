/*
 * Builds a command line that opens the Windows spreadsheet comparison tool on two files. The
 * tool's location is looked up through ToolFinder with the candidate folders below and cached once
 * found. Command then writes the two paths, one per line, to a fresh temp file. It returns the
 * quoted exe path followed by the quoted temp file path. Null comes back when the platform is not
 * Windows, the tool is not found, or the temp file cannot be written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Utils
{
    public static class GetSpreadsheetCompare
    {
        public const string EXCEL_EXTENSIONS = ".xls;.xlsx";

        const string SPREADSHEETCOMPARE_EXE_NAME = "SPREADSHEETCOMPARE.EXE";
        const string DEFAULT_SPREADSHEETCOMPARE_PATH_FORMAT = @"C:\Program Files (x86)\Microsoft Office\{0}\Office16\DCF\";
        /// <summary>
        /// Null means the tool has not been searched for yet or was not found, so a failed search
        /// is repeated on every FoundSpreadsheetCompareExe call.
        /// </summary>
        static string mSpreadsheetCompareExe = null;

        readonly static List<string> mInstallationPaths = new List<string>
        {
            string.Format(@"C:\Program Files (x86)\Microsoft Office\{0}\Office16\DCF\", ""),
            string.Format(@"C:\Program Files (x86)\Microsoft Office\{0}\Office16\DCF\", "root"),
            string.Format(@"C:\Program Files (x86)\Microsoft Office\{0}\Office16\DCF\", Environment.UserName)
        };

        /// <summary>
        /// tempFilePath is left unchanged when the tool is missing, but set to null when writing
        /// the temp file fails.
        /// </summary>
        public static string Command(string leftPath, string rightPath, ref string tempFilePath)
        {
            if (!FoundSpreadsheetCompareExe())
                return null;

            tempFilePath = GetTempFile(leftPath, rightPath);

            if (string.IsNullOrEmpty(tempFilePath))
                return null;

            return string.Format("\"{0}\" \"{1}\"", mSpreadsheetCompareExe, tempFilePath);
        }

        public static bool FoundSpreadsheetCompareExe()
        {
            if (mSpreadsheetCompareExe == null)
                mSpreadsheetCompareExe = FindSpreadsheetCompareExe();

            return mSpreadsheetCompareExe != null;
        }

        public static string GetExePath()
        {
            return mSpreadsheetCompareExe;
        }

        public static string GetTempFile(string leftPath, string rightPath)
        {
            string content = leftPath + Environment.NewLine + rightPath;

            try
            {
                string randomTempFilePath =
                    Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                File.AppendAllText(randomTempFilePath, content);
                return randomTempFilePath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string FindSpreadsheetCompareExe()
        {
            if (!PlatformIdentifier.IsWindows())
                return null;

            return ToolFinder.ObtainToolCommand(
               SPREADSHEETCOMPARE_EXE_NAME, mInstallationPaths);
        }
    }
}
