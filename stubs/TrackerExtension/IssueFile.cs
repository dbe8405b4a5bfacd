// Stand-in for the issue tracker behind an extension: its issues are kept in a local file,
// one issue a line, "key<TAB>title<TAB>status[<TAB>linked changesets]"; the file's path is
// the tracker's host.
using System;
using System.Collections.Generic;
using System.IO;

namespace TrackerExtension
{
    internal class IssueFile
    {
        internal IssueFile(string path)
        {
            mPath = path;
        }

        internal List<string[]> Read()
        {
            List<string[]> issues = new List<string[]>();

            foreach (string line in File.ReadAllLines(mPath))
            {
                if (line.Trim().Length > 0)
                    issues.Add(line.Split('\t'));
            }

            return issues;
        }

        internal string[] Find(List<string[]> issues, string key)
        {
            foreach (string[] issue in issues)
            {
                if (string.Equals(issue[KEY], key, StringComparison.OrdinalIgnoreCase))
                    return issue;
            }

            return null;
        }

        internal void Write(List<string[]> issues)
        {
            List<string> lines = new List<string>();

            foreach (string[] issue in issues)
                lines.Add(string.Join("\t", issue));

            File.WriteAllLines(mPath, lines);
        }

        internal const int KEY = 0;
        internal const int TITLE = 1;
        internal const int STATUS = 2;
        internal const int LINKS = 3;

        readonly string mPath;
    }
}
