/*
 * Loads Git LFS tracking rules from a .gitattributes-style file into two static, case-insensitive
 * sets: one of extensions and one of bare file names. Matches then checks a file name against
 * those sets, so SetLfsFilterFromFile must run first for Matches to return true. The sets are
 * shared process-wide. They are cleared when a file is read, but left as they were if the file is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.LogWrapper;

namespace Codice.Foreign.Git.Lfs
{
    public static class LfsFilter
    {
        public static void SetLfsFilterFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            mExtensions.Clear();
            mFileNames.Clear();

            string[] lines = File.ReadAllLines(filePath);

            foreach (string line in lines)
            {
                if (line.Trim().StartsWith("#"))
                {
                    continue;
                }

                if (!line.Contains(" filter=lfs"))
                {
                    continue;
                }

                // For "*.psd filter=lfs" the text from index 1 up to the first space is ".psd",
                // the same form Path.GetExtension returns.
                if (line.StartsWith("*."))
                {
                    mExtensions.Add(line.Substring(1, line.IndexOf(" ") - 1));
                    continue;
                }

                if (line.StartsWith("**/"))
                {
                    string fileName = line.Substring(3, line.IndexOf(" ") - 3);
                    if (!fileName.Contains("/") && !fileName.Contains("*"))
                    {
                        mFileNames.Add(fileName);
                        continue;
                    }
                }

                mLog.WarnFormat("The .gitattributes entry {0} was ignored.", line);
            }
        }

        internal static bool Matches(string fileName)
        {
            if (mFileNames.Contains(fileName))
                return true;

            return mExtensions.Contains(Path.GetExtension(fileName));
        }

        static HashSet<string> mExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> mFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static ILog mLog = LogManager.GetLogger("Git");
    }
}
