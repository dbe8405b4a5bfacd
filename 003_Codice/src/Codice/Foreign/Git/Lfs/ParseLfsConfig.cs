/*
 * Returns the value of the first "url = value" line in a .lfsconfig file, or null when the file is
 * missing or has no such line.
 */
using System;
using System.IO;

namespace Codice.Foreign.Git.Lfs
{
    public static class ParseLfsConfig
    {
        public const string FILE_NAME = ".lfsconfig";
        const string URL_KEY = "url";

        public static string ParseLfsUrl(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            using (StreamReader reader = new StreamReader(filePath))
            {
                string line;
                while((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (!line.StartsWith(URL_KEY))
                    {
                        continue;
                    }

                    // Splitting "url = value" on "=" gives the trimmed parts "url" and "value". A
                    // line with a second "=" or with no value gives a different count and is
                    // skipped, as is a key like "urls" that only starts with "url".
                    string[] spline = line.Split("=", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (spline.Length != 2)
                    {
                        continue;
                    }

                    if (spline[0] != URL_KEY)
                    {
                        continue;
                    }

                    return spline[1];

                }
                return null;
            }
        }
    }
}
