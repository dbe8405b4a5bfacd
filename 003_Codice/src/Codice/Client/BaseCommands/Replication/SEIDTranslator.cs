/*
 * Parses the SEID translation options: a mode name given as text, and a translation table read
 * from a file of semicolon-separated old and new names.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.Client.BaseCommands.Replication
{
    public static class SEIDTranslator
    {
        /// <summary>
        /// Matching ignores case. Null or empty selects translation by name, while an unknown word
        /// falls back to copy.
        /// </summary>
        public static EnumReplicationSEIDTranslationMode GetTranslationMode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return EnumReplicationSEIDTranslationMode.estmTranslateByName;

            switch (value.ToLowerInvariant())
            {
                case "copy":
                    return EnumReplicationSEIDTranslationMode.estmCopy;
                case "name":
                    return EnumReplicationSEIDTranslationMode.estmTranslateByName;
                case "table":
                    return EnumReplicationSEIDTranslationMode.estmUseTranslationTable;
                default:
                    return EnumReplicationSEIDTranslationMode.estmCopy;
            }
        }

        /// <summary>
        /// A null or empty name, a missing file or a file with no lines all give null rather than
        /// an empty table.
        /// </summary>
        public static SEIDTranslationTable GetTranslationTable(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;

            List<SEIDTranslationEntry> entries = new List<SEIDTranslationEntry>();
            using (StreamReader reader = new StreamReader(file))
            {
                int lineNumber = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line needs at least two fields, and further fields are ignored. A blank
                    // line has only one field, so it throws. The line number in the error counts
                    // from zero, so a bad third line reports 2.
                    string[] parts = line.Split(';');
                    if (parts.Length < 2)
                        throw new CmException("REPLICATION_ERROR_WRONGENTRYINTRANSLATIONTABLE", lineNumber);

                    SEIDTranslationEntry entry = new SEIDTranslationEntry();
                    entry.OldName = parts[0].Trim();
                    entry.NewName = parts[1].Trim();

                    entries.Add(entry);
                    lineNumber++;
                }
            }

            if (entries.Count == 0)
                return null;

            SEIDTranslationTable seidTranslationTable = new SEIDTranslationTable();
            seidTranslationTable.Entries = entries.ToArray();

            return seidTranslationTable;
        }
    }
}
