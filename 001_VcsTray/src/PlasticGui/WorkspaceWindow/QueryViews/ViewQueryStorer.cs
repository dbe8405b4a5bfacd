// QueryPanel keeps, per workspace and view, the history of the queries run and the default query.
// It lives in the file viewqueries.conf of the user's config folder, one line per entry: <workspace
// path> TAB <view> TAB D|H TAB <query>, the history most recent first.
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace PlasticGui.WorkspaceWindow.QueryViews
{
    /// <summary>
    /// Each instance is bound to one workspace path and one file. Every operation reloads the whole
    /// file, and those that change it rewrite every entry. Nothing is cached between calls, and
    /// entries of other workspaces are written back unchanged.
    /// </summary>
    public class ViewQueryStorer
    {
        public static ViewQueryStorer Get(WorkspaceInfo wkInfo)
        {
            // Without a workspace the path is empty, so every caller that passes null shares the
            // same entries.
            return new ViewQueryStorer(
                wkInfo == null ? string.Empty : wkInfo.ClientPath,
                ConfigFileLocation.GetConfigFilePath(QUERIES_FILE));
        }

        internal ViewQueryStorer(string wkPath, string filePath)
        {
            mWkPath = wkPath;
            mFilePath = filePath;
        }

        public void AddQuery(ViewType viewType, string query)
        {
            List<string[]> entries = Load();
            // Drops an earlier copy of the same query before putting it first, so the history has
            // no duplicates and stays newest first. For example, running A, then B, then A again
            // gives A, B.
            entries.RemoveAll(e => Matches(e, viewType, HISTORY) && e[3] == query);
            entries.Insert(0, new string[] { mWkPath, viewType.ToString(), HISTORY, query });
            Save(entries);
        }

        public string[] GetQueriesOrderedByDate(ViewType viewType)
        {
            List<string> result = new List<string>();
            foreach (string[] entry in Load())
            {
                if (Matches(entry, viewType, HISTORY))
                    result.Add(entry[3]);
            }
            return result.ToArray();
        }

        public void ClearHistory(ViewType viewType)
        {
            List<string[]> entries = Load();
            entries.RemoveAll(e => Matches(e, viewType, HISTORY));
            Save(entries);
        }

        public string GetDefaultQuery(ViewType viewType)
        {
            // The first matching default entry wins. When none is saved, the view's built-in query
            // is returned.
            foreach (string[] entry in Load())
            {
                if (Matches(entry, viewType, DEFAULT))
                    return entry[3];
            }
            return GetBuiltInQuery(viewType);
        }

        public void SetDefaultQuery(ViewType viewType, string query)
        {
            List<string[]> entries = Load();
            // Removing before adding keeps at most one default entry per workspace and view.
            entries.RemoveAll(e => Matches(e, viewType, DEFAULT));
            entries.Add(new string[] { mWkPath, viewType.ToString(), DEFAULT, query });
            Save(entries);
        }

        /// <summary>
        /// Drops the default the user set and returns the built-in one.
        /// </summary>
        public string Reset(ViewType viewType)
        {
            List<string[]> entries = Load();
            entries.RemoveAll(e => Matches(e, viewType, DEFAULT));
            Save(entries);
            return GetBuiltInQuery(viewType);
        }

        static string GetBuiltInQuery(ViewType viewType)
        {
            // LabelsView and Labels share the labels query. Views without a built-in query get an
            // empty string.
            switch (viewType)
            {
                case ViewType.BranchesView:
                    return "find branches";
                case ViewType.Changesets:
                    return "find changesets";
                case ViewType.Labels:
                case ViewType.LabelsView:
                    return "find labels";
                case ViewType.Attributes:
                    return "find attributes";
                case ViewType.CodeReviews:
                    return "find reviews";
                case ViewType.Shelves:
                    return "find shelves";
                default:
                    return string.Empty;
            }
        }

        bool Matches(string[] entry, ViewType viewType, string kind)
        {
            // Uses ordinal string equality, so paths that differ only in case or separators count
            // as different workspaces.
            return entry[0] == mWkPath && entry[1] == viewType.ToString() && entry[2] == kind;
        }

        List<string[]> Load()
        {
            List<string[]> result = new List<string[]>();
            if (!File.Exists(mFilePath))
                return result;

            foreach (string line in File.ReadAllLines(mFilePath))
            {
                // Splitting into at most four parts keeps any tabs inside the query itself. Lines
                // with fewer fields are skipped, and the next save leaves them out of the file.
                string[] entry = line.Split('\t', 4);
                if (entry.Length == 4)
                    result.Add(entry);
            }
            return result;
        }

        void Save(List<string[]> entries)
        {
            List<string> lines = new List<string>();
            foreach (string[] entry in entries)
                lines.Add(string.Join("\t", entry));

            // Creates the config folder if it is missing, so that the first save succeeds; the
            // file is then overwritten as a whole.
            Directory.CreateDirectory(Path.GetDirectoryName(mFilePath));
            File.WriteAllLines(mFilePath, lines);
        }

        readonly string mWkPath;
        readonly string mFilePath;

        const string QUERIES_FILE = "viewqueries.conf";
        const string DEFAULT = "D";
        const string HISTORY = "H";
    }
}
