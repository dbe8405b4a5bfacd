/*
 * Turns query results into text lines. The constructor records the field names each object type
 * allows and takes the given format or a per-type default. It rewrites named placeholders such as
 * {owner, -8} into indexed ones, then rejects unknown fields. PrintQueryResult picks an object
 * formatter for the type, resolves each result into a row of strings and formats the row. Dump
 * either sends each line to the notifier at once or buffers it, and PrintSuffixAndDump later
 * writes the buffer to the dump file. PrintPreffix and ScapeSolvedFields are empty hooks that
 * subclasses can override.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    internal class QueryFormatter
    {
        /// <summary>
        /// Maps each object type to the field names a format string may use for it;
        /// CheckFormatFields validates against this.
        /// </summary>
        protected Dictionary<EnumQueryObjectType, List<string>> mFormatters;
        /// <summary>
        /// The format after parsing, with field names replaced by indexes, ready for string.Format.
        /// </summary>
        private string mFormat;
        private string mDateFormat;
        /// <summary>
        /// Field names in placeholder index order: mFields[i] is the field that fills {i} in
        /// mFormat.
        /// </summary>
        private string[] mFields;
        private EnumQueryObjectType mObjectType;

        /// <summary>
        /// Default formats keep string.Format alignment after the name, so {id, -8} left-aligns the
        /// id in eight characters.
        /// </summary>
        protected string REVISION_FORMAT = "{id, -8} {date} {type} {owner, -8} {path}#{branch}#{changeset}   {comment}";
        protected string REMOVEDREALIZATION_FORMAT = "{date} {owner, -8} {changeset, -8} {branch, -20} {path}";
        protected string MOVEDREALIZATION_FORMAT = "{owner, -8} {date} {srcchangeset, -8} {srcbranch, -20} {srcpath} {dstchangeset, -8} {dstbranch, -20} {dstpath}";

        protected string BRANCH_FORMAT = "{id, -8} {date} {name, -8} {owner, -8} {repository} {type}";
        protected string MARKER_FORMAT = "{id, -8} {date} {name, -8} {changeset} {branch, -20} {owner, -8} {repository}";
        protected string LINKENTITY_FORMAT = "{id, -8} {date} {name, -8} {owner}";
        protected string ATTRIBUTEENTITY_FORMAT = "{id, -8} {date} {name, -8}  {owner, -8} {repository}";
        protected string CHANGESET_FORMAT = "{id, -8} {changesetid, -8} {branch, -20} {date} {owner, -8} {repository} {comment}";
        protected string SHELVE_FORMAT = "{id, -8} {shelveid, -8} {date} {owner, -8} {repository} {comment}";
        protected string USER_FORMAT = "{name, -20} {group}";
        protected string MERGE_FORMAT = "{src} --> {dst}";
        protected string LINK_FORMAT = "objid:{srcid}@repid:{srcrepid}@repserver:{srcrepserver} --> objid:{dstid}@repid:{dstrepid}@repserver:{dstrepserver}";
        protected string ATTRIBUTE_FORMAT = "objid:{srcid}@repid:{srcrepid}@repserver:{srcrepserver} -- {type} --> {value}";
        protected string REPLICATION_SOURCE_FORMAT = "{id, -8} {repository}@{server} {guid, -36}";
        protected string REPLICATION_LOG_FORMAT = "{id, -8} {date} {repository}@{server} {package, -3} {owner}";
        protected string REVIEW_FORMAT = "{id, -8} {date} {owner, -8} {status} {assignee} \"{title}\" {targettype} {target}";
        protected string MERGE_REQUEST_FORMAT = "{id, -8} {date} {owner, -8} {mergerequeststatus} {codereviewstatus} {assignee} \"{title}\" {target} {destination}";
        protected string REVIEWCOMMENT_FORMAT = "{reviewid} {date} {owner, -8} {comment} [{revisionid}-{location}]";
        protected string CHANGEREVIEWCOMMENT_FORMAT = "{reviewid} {date} {owner, -8} {type, -10} {parent} {comment} [{revisionid}-{location}]";
        protected string SECUREDPATH_FORMAT = "{id, -8} {path, -20} {tag, -20} {branches}";

        /// <summary>
        /// Holds the formatted lines only when a dump file is set; otherwise Dump never appends
        /// here.
        /// </summary>
        protected StringBuilder sbQuery = new StringBuilder();
        protected string mDumpfile = null;
        protected Encoding mEncoding;

        private ICmdNotifier mNotifier = null;
        
        internal QueryFormatter(
            ICmdNotifier notifier,
            EnumQueryObjectType type, 
            string objectName, 
            string format,
            string dateformat,
            string dumpfile,
            Encoding encoding)
        {
            mEncoding = encoding;
            mDumpfile = dumpfile;
            mNotifier = notifier;

            // The notifier is switched to the given encoding, so console output and file output
            // use the same encoding.
            if (encoding != null)
            {
                mNotifier.SetEncoding(encoding);
            }

            mFormatters = new Dictionary<EnumQueryObjectType, List<string>>();

            mFormatters.Add(EnumQueryObjectType.Revision,
                new List<string> {
                    "id", "comment", "date", "owner", "type", "size", "changeset",
                    "parent", "item", "itemid", "branch", "path", "repository", "repname", "repserver", 
                    "hash", "hashalgorithm", "guid"
                });

            mFormatters.Add(EnumQueryObjectType.Branch,
                new List<string> { 
                    "id", "comment", "date", "owner", "name", "parent", "repository", "repname", "repserver", "type", "changeset", "guid" });

            mFormatters.Add(EnumQueryObjectType.Marker,
                new List<string> { 
                    "id", "comment", "date", "owner", "name", "changeset", "repository", "repname", "repserver", "branch", "branchid" });

            mFormatters.Add(EnumQueryObjectType.Link,
                new List<string> { 
                    "id", "comment", "date", "owner", "name", "repository", "repname", "repserver" });

            mFormatters.Add(EnumQueryObjectType.AttributeEntity,
               new List<string> {
                   "id", "comment", "date", "owner", "name", "repository", "repname", "repserver" });

            mFormatters.Add(EnumQueryObjectType.Changeset,
                new List<string> { 
                    "id", "changesetid", "comment", "date", "owner", "repository", "repname", "repserver", "branch", "parent", "guid", "rootrev" });

            mFormatters.Add(EnumQueryObjectType.Shelve,
                new List<string> { 
                    "id", "shelveid", "comment", "date", "owner", "repository", "repname", "repserver", "parent", "guid" });

            mFormatters.Add(EnumQueryObjectType.User,
                new List<string> { 
                    "name", "code", "group" });

            mFormatters.Add(EnumQueryObjectType.LinkEntity,
                new List<string> { 
                    "id", "comment", "date", "owner", "type", 
                    "srcid", "srccomment", "srcdate", "srcowner", "srcrepid", "srcrepname", "srcrepserver",
                    "dstid", "dstcomment", "dstdate", "dstowner", "dstrepid", "dstrepname", "dstrepserver" });

            mFormatters.Add(EnumQueryObjectType.Merge,
                new List<string> { 
                    "id", "date", "owner", "type",
                    "srcid", "srccomment", "srcdate", "srcowner", "srcchangeset", "srcbranch",
                    "dstid", "dstcomment", "dstdate", "dstowner", "dstchangeset", "dstbranch",
                    "baseid", "basecomment", "basedate", "baseowner", "basechangeset", "basebranch",
                    "src", "dst" });

            mFormatters.Add(EnumQueryObjectType.Attribute,
                new List<string> { 
                    "id", "comment", "date", "owner", "type", 
                    "srcid", "srccomment", "srcdate", "srcowner", "srcrepid", "srcrepname", "srcrepserver",
                    "name", "value" });

            mFormatters.Add(EnumQueryObjectType.RemovedRealization,
                new List<string> { 
                    "itemid", "branch", "dirrevid", "changeset", "item", "path",
                    "id", "repid", "repository", "repname", "repserver",
                    "comment", "date", "owner" });

            mFormatters.Add(EnumQueryObjectType.MoveRealization,
                new List<string> { 
                    "id", "repid", "repository", "repname", "repserver", "owner", "itemid",
                    "srcbranch", "srcdirrevid", "srcchangeset",
                    "dstbranch", "dstdirrevid", "dstchangeset",
                    "srcpath", "srcitem", "dstpath", "dstitem",
                    "comment", "date" });

            mFormatters.Add(EnumQueryObjectType.ReplicationSource,
                new List<string> { 
                    "id", "server", "repository", "repname", "guid" });

            mFormatters.Add(EnumQueryObjectType.ReplicationLog,
                new List<string> { 
                    "id", "owner", "date", "server", "repository", "repname", "package" });

            mFormatters.Add(EnumQueryObjectType.Review,
                new List<string> { 
                    "id", "owner", "date", "title", "mergerequeststatus", "status", "codereviewstatus", "assignee", "targettype", "target", "destination" });

            mFormatters.Add(EnumQueryObjectType.ReviewComment,
                new List<string> { 
                    "id", "owner", "date", "comment", "revisionid", "reviewid", "location", "line" });

            mFormatters.Add(EnumQueryObjectType.ChangeReviewComment,
                new List<string> { 
                    "id", "owner", "date", "comment", "revisionid", "reviewid", "location", "line", "type", "parent", "changeset", "appliedinchangeset", "guid" });

            mFormatters.Add(EnumQueryObjectType.SecuredPath,
                new List<string> { 
                    "id", "owner", "date", "path", "tag", "branches" });

            mObjectType = type;

            // A null format means the per-type default is used; objectName only matters for
            // reviews.
            if (format == null)
            {
                format = GetDefaultFormat(type, objectName);
            }

            mDateFormat = dateformat;

            // Parsing must come before CheckFormatFields, which reads the mFields set here.
            ParseFormatString(format);

            CheckFormatFields();
        }

        /// <summary>
        /// An unlisted type gets an empty format, which parses to no fields and formats every row
        /// as an empty line.
        /// </summary>
        protected virtual string GetDefaultFormat(
            EnumQueryObjectType type, string objectName)
        {
            switch (type)
            {
                case EnumQueryObjectType.Revision:
                    return REVISION_FORMAT;
                case EnumQueryObjectType.Branch:
                    return BRANCH_FORMAT;
                case EnumQueryObjectType.Marker:
                    return MARKER_FORMAT;
                case EnumQueryObjectType.Link:
                    return LINKENTITY_FORMAT;
                case EnumQueryObjectType.AttributeEntity:
                    return ATTRIBUTEENTITY_FORMAT;
                case EnumQueryObjectType.Changeset:
                    return CHANGESET_FORMAT;
                case EnumQueryObjectType.Shelve:
                    return SHELVE_FORMAT;
                case EnumQueryObjectType.User:
                    return USER_FORMAT;
                case EnumQueryObjectType.LinkEntity:
                    return LINK_FORMAT;
                case EnumQueryObjectType.Merge:
                    return MERGE_FORMAT;
                case EnumQueryObjectType.Attribute:
                    return ATTRIBUTE_FORMAT;
                case EnumQueryObjectType.RemovedRealization:
                    return REMOVEDREALIZATION_FORMAT;
                case EnumQueryObjectType.MoveRealization:
                    return MOVEDREALIZATION_FORMAT;
                case EnumQueryObjectType.ReplicationSource:
                    return REPLICATION_SOURCE_FORMAT;
                case EnumQueryObjectType.ReplicationLog:
                    return REPLICATION_LOG_FORMAT;
                case EnumQueryObjectType.Review:
                    // Reviews use the merge-request layout when the queried object name is
                    // "mergerequest" or "mergerequests", in any case.
                    return IsFindMergeRequest(objectName) ? MERGE_REQUEST_FORMAT : REVIEW_FORMAT;
                case EnumQueryObjectType.ReviewComment:
                    return REVIEWCOMMENT_FORMAT;
                case EnumQueryObjectType.ChangeReviewComment:
                    return CHANGEREVIEWCOMMENT_FORMAT;
                case EnumQueryObjectType.SecuredPath:
                    return SECUREDPATH_FORMAT;
                default:
                    return "";
            }
        }

        internal virtual void PrintPreffix()
        {
        }

        /// <summary>
        /// Writes the whole buffer as one byte array, using Encoding.Default when no encoding was
        /// given. Without a dump file, nothing happens here because Dump already printed each line.
        /// </summary>
        internal virtual void PrintSuffixAndDump()
        {
            if (mDumpfile != null)
            {
                Encoding encoding = mEncoding;

                if (encoding == null)
                {
                    encoding = Encoding.Default;
                }

                BaseServices.WriteFile(mDumpfile, encoding.GetBytes(sbQuery.ToString()));
            }
        }

        /// <summary>
        /// Called once per repository. Each call resolves and prints that repository's results,
        /// using the same parsed format and fields.
        /// </summary>
        internal void PrintQueryResult(RepositoryInfo repInfo, WorkspaceInfo wkInfo, IList result)
        {
            ObjectFormatter formatter = null;
            switch (mObjectType)
            {
                case EnumQueryObjectType.Revision:
                    formatter = new RevisionFormatter(repInfo, wkInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Branch:
                    formatter = new BranchFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Marker:
                    formatter = new MarkerFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Link:
                    formatter = new LinkEntityFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.AttributeEntity:
                    formatter = new AttributeEntityFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Changeset:
                    formatter = new ChangesetFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Shelve:
                    formatter = new ShelveFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.User:
                    formatter = new UserFormatter(result, mFields);
                    break;
                case EnumQueryObjectType.LinkEntity:
                    formatter = new LinkFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Merge:
                    formatter = new MergeFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Attribute:
                    formatter =  new AttributeFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.RemovedRealization:
                    formatter = new RemovedRealizationFormater(repInfo, wkInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.MoveRealization:
                    formatter = new MoveRealizationFormater(repInfo, wkInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.ReplicationSource:
                    formatter =  new ReplicationSourceFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.ReplicationLog:
                    formatter = new ReplicationLogFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.Review:
                    formatter = new ReviewFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.ReviewComment:
                    formatter = new ReviewCommentFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.ChangeReviewComment:
                    formatter = new ChangeReviewCommentFormatter(repInfo, result, mFields, mDateFormat);
                    break;
                case EnumQueryObjectType.SecuredPath:
                    formatter = new SecuredPathFormatter(repInfo, result, mFields, mDateFormat);
                    break;
            }

            // Each row from Resolve becomes the argument list of string.Format, so value i fills
            // {i}. ParseFormatString bound {i} to mFields[i], which is the field list handed to
            // the object formatter.
            string[][] solvedFields = formatter.Resolve();

            for (int i = 0; i < solvedFields.Length; i++)
            {
                string msg = string.Format(mFormat, ScapeSolvedFields(solvedFields[i]));
                Dump(msg);
            }
        }

        /// <summary>
        /// Returns the row unchanged here; subclasses can override it to escape values before
        /// formatting.
        /// </summary>
        protected virtual string[] ScapeSolvedFields(string[] solvedFields)
        {
            return solvedFields;
        }

        /// <summary>
        /// Captures the letters after each "{". For example, "{id, -8} {date}" yields [id, date].
        /// Sorting and reversing gives [id, date], which becomes "{0, -8} {1}" with mFields [id,
        /// date].
        /// </summary>
        private void ParseFormatString(string format)
        {
            string mFormattersPattern = "[{]([A-Za-z]+)";
            List<string> formatters = new List<string>();
            Regex formatterRegEx = new Regex(mFormattersPattern,
                RegexOptions.IgnoreCase);

            MatchCollection matches = formatterRegEx.Matches(format);
            foreach (Match match in matches)
                formatters.Add(match.Groups[1].ToString());

            // Descending order replaces longer names before shorter names that are their prefixes.
            // With "{changesetid} {changeset}", "{changesetid" becomes "{0" first and "{changeset"
            // becomes "{1". Ascending order would turn "{changesetid" into "{0id".
            formatters.Sort();
            formatters.Reverse();

            // Replace matches case-sensitively, so each name is replaced exactly as written. A
            // name used twice is listed twice: the first replacement catches both uses, and
            // mFields holds the name at both indexes, which keeps every placeholder index paired
            // with the right field.
            for (int i = 0; i < formatters.Count; i++)
                format = format.Replace("{" + formatters[i], "{" + i.ToString());

            // Names are lowercased only after replacement, so "{ID}" becomes "{0}" with field
            // "id", which matches the lowercase lists in mFormatters.
            for (int i = 0; i < formatters.Count; i++)
                formatters[i] = formatters[i].ToLower();

            mFormat = format;
            mFields = formatters.ToArray();
        }

        private void CheckFormatFields()
        {
            List<string> fields;
            // A type with no entry in mFormatters skips validation; otherwise the first unknown
            // field throws FORMATTER_ERROR with its name.
            if (mFormatters.TryGetValue(mObjectType, out fields))
            {
                foreach (string field in mFields)
                    if (!fields.Contains(field))
                        throw new CmClientException("FORMATTER_ERROR", field);
            }
        }

        /// <summary>
        /// Without a dump file, each line goes straight to the notifier. With one, the line is
        /// buffered with a CRLF ending for PrintSuffixAndDump.
        /// </summary>
        protected void Dump(string msg)
        {
            if (mDumpfile == null)
            {
                mNotifier.NotifyMessage(msg);
                return;
            }

            sbQuery.Append(msg);
            sbQuery.Append("\r\n");
        }

        private static bool IsFindMergeRequest(string objectName)
        {
            // A null objectName matches neither name, so it gets the review format.
            return StringComparer.InvariantCultureIgnoreCase.Equals(objectName, "mergerequest") ||
                       StringComparer.InvariantCultureIgnoreCase.Equals(objectName, "mergerequests");
        }
    }
}
