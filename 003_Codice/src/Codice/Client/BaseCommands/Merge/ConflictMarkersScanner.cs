/*
 * Reports whether a file still holds textual conflict markers. It reads the file line by line and
 * stops at the first marker line. A missing file counts as having no pending resolution.
 */
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands.Merge
{
    public static class ConflictMarkersScanner
    {
        private const string DESTINATION_MARKER_PREFIX = "<<<<<<< ";
        private const string BASE_MARKER_PREFIX = "||||||| ";
        private const string SOURCE_MARKER_PREFIX = ">>>>>>> ";
        private const string SPLITTER_MARKER = "=======";

        public static bool IsPendingResolution(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            // FileShare.ReadWrite lets the scan open a file that another process still holds open
            // for writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var streamReader = new StreamReader(fileStream, Encoding.UTF8, true))
            {
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (IsMarkerLine(line))
                        return true;
                }
            }

            return false;
        }

        static bool IsMarkerLine(string line)
        {
            // The splitter must fill the whole line apart from trailing whitespace, so "======= "
            // matches but " =======" does not. The other three markers are prefixes that include a
            // trailing space, so a bare "<<<<<<<" is not a marker.
            if (line.TrimEnd() == SPLITTER_MARKER)
                return true;

            return line.StartsWith(DESTINATION_MARKER_PREFIX) ||
                  line.StartsWith(BASE_MARKER_PREFIX) ||
                  line.StartsWith(SOURCE_MARKER_PREFIX);
        }
    }
}
