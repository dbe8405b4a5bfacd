/*
 * Keeps a two-way map between mark numbers and changeset ids. The map is loaded from an optional
 * import file of "mark csetid" lines and mirrored to an optional export file. The constructor
 * loads the import file, opens the export file (overwriting it) and writes back every loaded pair,
 * so the export starts as a copy of the import. Each later Add appends one line and flushes it at
 * once. Close releases the export writer, and lookups of unknown keys return -1.
 */
using System.Collections.Generic;
using System;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.FastCommon
{
    internal class MarkCsetMap
    {
        public MarkCsetMap(string importMarksFile, string exportMarksFile)
        {
            mImportMarksFile = importMarksFile;
            mExportMarksFile = exportMarksFile;

            Initialize();
        }

        /// <summary>
        /// Loading runs before the writer is opened because opening truncates the export file. If
        /// both paths name the same file, the marks are read before it is emptied and are then
        /// written back.
        /// </summary>
        void Initialize()
        {
            LoadMarks();
            mWriter = InitMarksWriter();
            SaveMarks();
        }

        System.IO.StreamWriter InitMarksWriter()
        {
            if (string.IsNullOrEmpty(mExportMarksFile))
                return null;

            return new System.IO.StreamWriter(mExportMarksFile, false);
        }

        /// <summary>
        /// Both dictionaries use Add, so a mark or changeset id that is already present throws, and
        /// nothing is written for that call.
        /// </summary>
        internal void Add(long mark, long csetId)
        {
            mMarkCsetId.Add(mark, csetId);
            mCsetIdMark.Add(csetId, mark);

            SaveMark(mark, csetId);
        }

        void SaveMarks()
        {
            if (mWriter == null)
                return;

            foreach (long mark in mMarkCsetId.Keys)
            {
                SaveSingleMark(mark, mMarkCsetId[mark]);
            }

            mWriter.Flush();
        }

        /// <summary>
        /// Flushing after every single line keeps the export file current even if Close is never
        /// reached.
        /// </summary>
        void SaveMark(long mark, long csetId)
        {
            if (mWriter == null)
                return;

            SaveSingleMark(mark, csetId);
            mWriter.Flush();
        }

        void SaveSingleMark(long mark, long csetId)
        {
            mWriter.WriteLine("{0} {1}", mark, csetId);
        }

        internal long GetCsetIdFromMark(long mark)
        {
            if (!mMarkCsetId.ContainsKey(mark))
                return NON_EXISTING_CSETID;

            return mMarkCsetId[mark];
        }

        internal long GetMarkFromCsetId(long csetId)
        {
            if (!mCsetIdMark.ContainsKey(csetId))
                return NON_EXISTING_MARK;

            return mCsetIdMark[csetId];
        }

        internal void Close()
        {
            if (mWriter == null)
                return;

            mWriter.Close();
        }

        /// <summary>
        /// Each line must hold a mark, one space and a changeset id; for example, "12 345" maps
        /// mark 12 to changeset 345. A malformed line or a repeated key throws. A missing file
        /// leaves both maps empty.
        /// </summary>
        void LoadMarks()
        {
            string markFile = mImportMarksFile;

            if (!File.Exists(markFile))
                return;

            StreamReader reader = new StreamReader(markFile);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] markAndCsetid = line.Split(' ');
                    long mark = long.Parse(markAndCsetid[0]);
                    long csetid = long.Parse(markAndCsetid[1]);

                    mMarkCsetId.Add(mark, csetid);
                    mCsetIdMark.Add(csetid, mark);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Starts at 0, so an empty map, or one holding only negative marks, yields 0; marks 3, 9
        /// and 5 yield 9.
        /// </summary>
        internal long GetMaxMarkValue()
        {
            long result = 0;

            foreach (long mark in mMarkCsetId.Keys)
            {
                 if (mark > result)
                    result = mark;
            }

            return result;
        }

        string mImportMarksFile;
        string mExportMarksFile;

        Dictionary<long, long> mMarkCsetId = new Dictionary<long, long>();
        Dictionary<long, long> mCsetIdMark = new Dictionary<long, long>();

        System.IO.StreamWriter mWriter = null;

        internal const long NON_EXISTING_CSETID = -1;
        const long NON_EXISTING_MARK = -1;
    }
}
