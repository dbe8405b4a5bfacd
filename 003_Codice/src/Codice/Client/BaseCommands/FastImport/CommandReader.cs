using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads one kind of command of a fast-import stream. Process consumes the command when the
    /// current line starts it and returns false, leaving the line, when it doesn't. The last lines
    /// read are kept to show where a failed import stopped.
    /// </summary>
    abstract class CommandReader
    {
        internal abstract bool Process(ImportFileReader reader);

        internal static List<string> GetLastProcessedCommands()
        {
            lock (mLastLines)
            {
                return new List<string>(mLastLines);
            }
        }

        protected static string NextLine(ImportFileReader reader)
        {
            if (reader.Eof)
                return string.Empty;

            string line = reader.GetNextLine();
            Remember(line);
            return line;
        }

        protected static void Remember(string line)
        {
            lock (mLastLines)
            {
                if (mLastLines.Count == MAX_LAST_LINES)
                    mLastLines.Dequeue();

                mLastLines.Enqueue(line);
            }
        }

        /// <summary>
        /// Parses a mark reference such as ":12".
        /// </summary>
        protected static int ParseMark(string markRef)
        {
            if (!markRef.StartsWith(":"))
                throw new Exception(string.Format("A mark was expected: [{0}]", markRef));

            return int.Parse(markRef.Substring(1));
        }

        /// <summary>
        /// Reads the seconds since the epoch of a "Name <email> seconds zone" line, as UTC ticks.
        /// </summary>
        protected static long ParseUtcTicks(string identity)
        {
            string[] parts = identity.Substring(identity.LastIndexOf('>') + 1).Trim().Split(' ');

            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[0])).UtcTicks;
        }

        protected static string ParseName(string identity)
        {
            int emailStart = identity.IndexOf('<');

            if (emailStart < 0)
                return identity.Trim();

            return identity.Substring(0, emailStart).Trim();
        }

        /// <summary>
        /// The last path of a line: quoted, or else the rest of the line, spaces and all.
        /// </summary>
        protected static string ReadLastPath(string text, int pos)
        {
            if (text[pos] == '"')
                return ReadPath(text, ref pos);

            return text.Substring(pos);
        }

        /// <summary>
        /// A path may be quoted, with \" and \\ escaped inside the quotes; unquoted, it ends at
        /// the next space.
        /// </summary>
        protected static string ReadPath(string text, ref int pos)
        {
            if (text[pos] != '"')
            {
                int end = text.IndexOf(' ', pos);
                if (end < 0)
                    end = text.Length;

                string result = text.Substring(pos, end - pos);
                pos = end + 1;
                return result;
            }

            StringBuilder path = new StringBuilder();
            pos++;

            while (pos < text.Length && text[pos] != '"')
            {
                if (text[pos] == '\\' && pos + 1 < text.Length)
                    pos++;

                path.Append(text[pos]);
                pos++;
            }

            pos += 2;
            return path.ToString();
        }

        static readonly Queue<string> mLastLines = new Queue<string>();
        const int MAX_LAST_LINES = 10;
    }
}
