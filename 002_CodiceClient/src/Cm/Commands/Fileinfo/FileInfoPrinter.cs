/*
 * Prints file information records in one of three ways. The first is a "Name: value" line for each
 * chosen field, or for every field. The second is a user format string whose {FieldName}
 * placeholders are rewritten into positional indexes for string.Format. The third is XML that
 * leaves out the fields not asked for. FieldsMapping is the single table that ties each user field
 * name to its position in GetFileInfoString's argument list and to its XML property name, so the
 * two must stay in step. GetFlagsFromOutputFormat tells the caller which extra data (locking, head
 * changeset) the requested output needs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Fileinfo;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using FileInfo = Codice.Client.BaseCommands.Fileinfo.FileInfo;

namespace Codice.Client.Cm.Commands.Fileinfo
{
    internal class FileInfoPrinter
    {
        internal static void Print(
            IList<FileInfo> fileInfos,
            ICmdNotifier notifier,
            ICollection<string> fields)
        {
            // A null field list prints every mapped field.
            if (fields == null)
                fields = Mappings.GetAllFields();

            StringBuilder format = new StringBuilder();

            foreach (string field in fields)
            {
                FieldsMapping.Entry entry = Mappings.GetEntry(field);
                // Each field becomes a line such as "Size: {3}". The doubled braces produce the
                // literal placeholder braces. An unknown field name throws in GetEntry before
                // anything is printed.
                format.Append(string.Format("{0}: {{{1}}}{2}", entry.UserName, entry.Index, Environment.NewLine));
            }

            string formatString = format.ToString();

            foreach (FileInfo fileInfo in fileInfos)
                notifier.NotifyMessage(GetFileInfoString(fileInfo, formatString));
        }

        internal static void PrintFormat(
            IList<FileInfo> fileInfos,
            ICmdNotifier notifier,
            string format)
        {
            // The format is translated once and then reused for every record. For example, "{Size}
            // {Owner}" becomes "{3} {5}".
            format = TranslateFormatString(format);

            foreach (FileInfo fileInfo in fileInfos)
                notifier.NotifyMessage(GetFileInfoString(fileInfo, format));
        }

        internal static void PrintXml(
            IList<FileInfo> fileInfos,
            XmlOutputConfig xmlOutputConfig,
            List<string> xmlFields)
        {
            // XML output keeps only the requested fields by passing every other field's XML name
            // as the ignore list.
            string[] xmlFieldsToIgnore = GetFieldsToIgnore(xmlFields);
            XmlOutputSerializer.Serialize(
                xmlOutputConfig,
                fileInfos,
                "FileInfos", typeof(FileInfo),
                xmlFieldsToIgnore);
        }

        internal static FileInfoFlags GetFlagsFromOutputFormat(string format, IList<string> fields)
        {
            // When neither a format nor fields are given, both locking and head changeset data are
            // requested.
            if (format == null && (fields == null || fields.Count == 0))
                return FileInfoFlags.Locking | FileInfoFlags.HeadChangeset;

            // A format string takes precedence over the field list: its placeholders replace the
            // fields entirely.
            if (format != null)
                fields = GetFieldsFromFormatString(format);

            FileInfoFlags flags = FileInfoFlags.None;

            if (fields == null || fields.Count == 0)
                return flags;

            // The set is case-insensitive and only its keys matter, so "{lockedby}" still requests
            // Locking.
            Dictionary<string, object> fieldSet =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (string field in fields)
                fieldSet[field] = null;

            if (fieldSet.ContainsKey("IsLocked") ||
                fieldSet.ContainsKey("LockStatus") ||
                fieldSet.ContainsKey("LockedBy") ||
                fieldSet.ContainsKey("RetainedBy") ||
                fieldSet.ContainsKey("LockedWhere"))
            {
                flags = flags | FileInfoFlags.Locking;
            }

            if (fieldSet.ContainsKey("RevisionHeadChangeset"))
                flags = flags | FileInfoFlags.HeadChangeset;

            return flags;
        }

        static string GetFileInfoString(FileInfo fileInfo, string format)
        {
            // The argument order here is the index contract with FieldsMapping. For example,
            // position 4 is the hash encoded as base64, and position 26 is the repository's
            // display string, or null when there is none.
            return string.Format(format,
                fileInfo.ClientPath,
                fileInfo.RelativePath,
                fileInfo.ServerPath,
                fileInfo.Size,
                Convert.ToBase64String(fileInfo.Hash.Hash),
                fileInfo.Owner,
                fileInfo.RevisionHeadChangeset,
                fileInfo.RevisionChangeset,
                fileInfo.Status,
                fileInfo.Type,
                fileInfo.Changelist,
                fileInfo.IsLocked,
                fileInfo.LockStatus,
                fileInfo.LockedBy,
                fileInfo.RetainedBy,
                fileInfo.LockedWhere,
                fileInfo.IsUnderXlink,
                fileInfo.UnderXlinkTarget,
                fileInfo.UnderXlinkPath,
                fileInfo.UnderXlinkWritable,
                fileInfo.UnderXlinkRelative,
                fileInfo.IsXlink,
                fileInfo.XlinkTarget,
                fileInfo.XlinkName,
                fileInfo.XlinkWritable,
                fileInfo.XlinkRelative,
                (fileInfo.RepSpec == null) ? null : fileInfo.RepSpec.ToDisplayString());
        }

        static string TranslateFormatString(string format)
        {
            List<string> fields = GetFieldsFromFormatString(format);

            // Large fields must be replaced first to avoid incomplete
            // replacement when the field is a prefix of a field name
            fields.Sort();
            fields.Reverse();

            // Replace uses exactly the captured text, so mixed-case names still match. GetEntry
            // resolves them case-insensitively and throws for unknown names.
            foreach (string field in fields)
                format = format.Replace("{" + field,
                    "{" + Mappings.GetEntry(field).Index.ToString());

            return format;
        }

        static List<string> GetFieldsFromFormatString(string format)
        {
            // The pattern captures only the run of letters after '{', so trailing alignment or
            // format parts survive translation. For example, "{Size,10}" becomes "{3,10}".
            const string fieldsRE = @"[{]([A-Za-z]+)";
            List<string> outFields = new List<string>();

            Regex re = new Regex(fieldsRE, RegexOptions.IgnoreCase);
            MatchCollection matches = re.Matches(format);

            foreach (Match m in matches)
            {
                string s = m.Groups[1].ToString();
                outFields.Add(s);
            }

            return outFields;
        }

        static string[] GetFieldsToIgnore(List<string> relevantFields)
        {
            // A null or empty list ignores nothing, so the XML contains every field.
            if (relevantFields == null || relevantFields.Count == 0)
                return new string[0];

            // BinarySearch below needs a sorted list, and the caller's list is sorted in place.
            relevantFields.Sort();

            foreach (string field in relevantFields)
                // check fields are valid
                Mappings.GetEntry(field);

            List<string> xmlFieldsToRemove = new List<string>();

            foreach (string field in Mappings.GetAllFields())
            {
                if (relevantFields.BinarySearch(field, StringComparer.OrdinalIgnoreCase) >= 0)
                    continue;

                // The ignore list holds XML names rather than user names. For example, excluding
                // Hash adds "HashForDisplay".
                xmlFieldsToRemove.Add(Mappings.GetEntry(field).XmlName);
            }

            return xmlFieldsToRemove.ToArray();
        }

        /// <summary>
        /// The table is built once and shared by all calls.
        /// </summary>
        static FieldsMapping Mappings = new FieldsMapping();

        /// <summary>
        /// Indexes must match GetFileInfoString's argument positions. AddMapping uses
        /// Dictionary.Add, so a repeated name, even one that differs only in case, throws during
        /// construction.
        /// </summary>
        class FieldsMapping
        {
            internal FieldsMapping()
            {
                AddMapping("ClientPath",         0, "ClientPath");
                AddMapping("RelativePath",       1, "RelativePath");
                AddMapping("ServerPath",         2, "ServerPath");
                AddMapping("Size",               3, "Size");
                AddMapping("Hash",               4, "HashForDisplay");
                AddMapping("Owner",              5, "Owner");
                AddMapping("RevisionHeadChangeset", 6, "RevisionHeadChangeset");
                AddMapping("RevisionChangeset",  7, "RevisionChangeset");
                AddMapping("Status",             8, "Status");
                AddMapping("Type",               9, "Type");
                AddMapping("Changelist",        10, "Changelist");

                AddMapping("IsLocked",          11, "IsLocked");
                AddMapping("LockStatus",        12, "LockStatus");
                AddMapping("LockedBy",          13, "LockedBy");
                AddMapping("RetainedBy",        14, "RetainedBy");
                AddMapping("LockedWhere",       15, "LockedWhere");

                AddMapping("IsUnderXlink",      16, "IsUnderXlink");
                AddMapping("UnderXlinkTarget",  17, "UnderXlinkTarget");
                AddMapping("UnderXlinkPath",    18, "UnderXlinkPath");
                AddMapping("UnderXlinkWritable",19, "UnderXlinkWritable");
                AddMapping("UnderXlinkRelative",20, "UnderXlinkRelative");

                AddMapping("IsXlink",           21, "IsXlink");
                AddMapping("XlinkTarget",       22, "XlinkTarget");
                AddMapping("XlinkName",         23, "XlinkName");
                AddMapping("XlinkWritable",     24, "XlinkWritable");
                AddMapping("XlinkRelative",     25, "XlinkRelative");

                AddMapping("RepSpec",           26, "RepSpecForDisplay");
            }

            internal ICollection<string> GetAllFields()
            {
                return mEntries.Keys;
            }

            internal Entry GetEntry(string field)
            {
                Entry entry;
                if (mEntries.TryGetValue(field, out entry))
                    return entry;

                throw new CmClientException("INVALID_FIELD_ERROR", field);
            }

            void AddMapping(
                string userField,
                int index,
                string xmlField)
            {
                Entry entry = new Entry { UserName = userField, Index = index, XmlName = xmlField };
                mEntries.Add(userField, entry);
            }

            internal class Entry
            {
                internal int Index;
                internal string XmlName;
                internal string UserName;
            }

            /// <summary>
            /// Case-insensitive keys let users write field names in any case.
            /// </summary>
            readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>(
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
