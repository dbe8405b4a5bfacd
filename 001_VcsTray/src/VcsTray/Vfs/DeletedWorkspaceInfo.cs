/*
 * Records which workspaces were deleted and on which day, as a text file with one "id:date" line
 * per workspace. GetFromFile reads and validates lines, logging and skipping bad ones. SaveToFile
 * writes a list back in the same layout, so a saved list can be read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.LogWrapper;

namespace VcsTray.Vfs
{
    public class DeletedWorkspaceInfo
    {
        public Guid Id { get { return mId; } }
        public DateTime Deleted { get { return mDeleted; } }

        public DeletedWorkspaceInfo(Guid id, DateTime deleted)
        {
            mId = id;
            mDeleted = deleted;
        }

        /// <summary>
        /// A missing or unreadable file throws from File.ReadLines rather than being logged. An
        /// empty file yields an empty list.
        /// </summary>
        public static List<DeletedWorkspaceInfo> GetFromFile(string filePath, ILog log)
        {
            var lines = File.ReadLines(filePath);

            List<DeletedWorkspaceInfo> result = new List<DeletedWorkspaceInfo>();

            int lineNum = 0;
            foreach(string line in lines)
            {
                lineNum++;

                // Splits at the first ':' only, giving the id text and everything after it. A GUID
                // in its standard form contains no colon.
                string[] lineDataPair = line.Split(new char[] { SPACER_CHARACTER }, 2);

                if (lineDataPair.Length != 2)
                {
                    LogParseError(log, filePath, lineNum, line, "should have only one ':' in it");

                    continue;
                }

                Guid workspaceId;

                if (!Guid.TryParse(lineDataPair[0], out workspaceId))
                {
                    LogParseError(log, filePath, lineNum, line, "has an invalid id (Guid)");

                    continue;
                }

                DateTime deleted;

                // DateTime.TryParse uses the current culture. The yyyy-MM-dd text written by
                // SaveToFile reads back as midnight of that day.
                if (!DateTime.TryParse(lineDataPair[1], out deleted))
                {
                    LogParseError(log, filePath, lineNum, line, "has an invalid deletion date (DateTime)");

                    continue;
                }

                result.Add(new DeletedWorkspaceInfo(workspaceId, deleted));
            }

            return result;
        }

        public static void SaveToFile(string filePath, List<DeletedWorkspaceInfo> workspaces)
        {
            // Only the date part is kept, so a deletion at any time of day is saved as that day.
            // Lines are joined with "\n" with no trailing newline, and the whole file is replaced.
            IEnumerable<string> lines = workspaces.Select(w => $"{w.mId}{SPACER_CHARACTER}{w.mDeleted.ToString("yyyy-MM-dd")}");
            string data = string.Join("\n", lines);

            File.WriteAllText(filePath, data);
        }

        static void LogParseError(ILog log, string file, int lineNumber, string line, string description)
        {
            log.ErrorFormat("Error parsing the deleted workspaces file '{0}:{1}' the line '{2}' {3}", file, lineNumber, line, description);
        }

        const char SPACER_CHARACTER = ':';
        readonly Guid mId;
        readonly DateTime mDeleted;
    }
}
