/*
 * Reads a log file line by line, yielding only entries whose leading timestamp passes a filter. A
 * line that starts with a yyyy-MM-dd HH:mm timestamp opens an entry; lines without one belong to
 * the previous entry and are kept or dropped with it, so multi-line entries such as stack traces
 * stay whole. The file is opened with read/write sharing, so a log still being written can be
 * read.
 */
using System;
using System.IO;
using System.Globalization;

namespace Codice.Client.Common.Logging
{
    public class LogFileReader
    {
        public LogFileReader(string logFilePath, Predicate<DateTime> dateFilter)
        {
            FileStream stream = new FileStream(
                logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            mStreamReader = new StreamReader(stream);
            mDateFilter = dateFilter;

            // Starts false so untimestamped lines before the first entry are dropped.
            mbProcessingValidLogItem = false;
        }

        public void Close()
        {
            mStreamReader.Close();
        }

        public string ReadLine()
        {
            string line;
            while ((line = mStreamReader.ReadLine()) != null)
            {
                DateTime dateTime = DateTime.MaxValue;
                // Only the first sixteen characters, exactly the format's length, are parsed, so
                // seconds and the rest of the line are ignored; shorter lines count as
                // continuation lines.
                if (line.Length >= DATE_LENGTH &&
                    DateTime.TryParseExact(line.Substring(0, DATE_LENGTH),
                        DATE_FORMAT, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out dateTime))
                {
                    if (!mDateFilter(dateTime))
                    {
                        mbProcessingValidLogItem = false;
                        continue;
                    }

                    mbProcessingValidLogItem = true;
                    return line;
                }

                // Continuation lines follow the decision made for the last timestamped line.
                if (!mbProcessingValidLogItem)
                    continue;

                return line;
            }

            // Null signals the end of the file, as StreamReader.ReadLine does.
            return null;
        }

        static readonly string DATE_FORMAT = "yyyy-MM-dd HH:mm";
        static readonly int DATE_LENGTH = 16;

        StreamReader mStreamReader;
        Predicate<DateTime> mDateFilter;
        bool mbProcessingValidLogItem;
    }
}
