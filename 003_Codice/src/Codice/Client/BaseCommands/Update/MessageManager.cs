/*
 * Routes update output to a command notifier, to an optional XML document and to an update report,
 * picking the form from the update flags. Machine-readable mode sends raw code and path pairs,
 * silent mode drops human text, and otherwise localized messages are formatted. Item events go to
 * an in-memory list only when an XML output config exists, and FlushOutput must be called at the
 * end to serialize that list. A shared status object counts total and downloaded files and bytes
 * under a lock and is redisplayed after most changes. UpdatedItems and UpdatedItem are the
 * serializable shapes of the XML list.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Update
{
    internal class MessageManager
    {
        internal MessageManager(
            ICmdNotifier notifier,
            string formatString,
            UpdateFlags updateFlags,
            XmlOutputConfig xmlConfig)
        {
            mNotifier = notifier;
            mUpdateFlags = updateFlags;
            mXmlConfig = xmlConfig;

            // The status starts in the calculating state and stays there until
            // NotifyCalculationEnd clears it.
            mStatus = new UpdateOperationStatus();
            mStatus.IsCalculating = true;

            // A non-empty format string is used for every item message, and the early return
            // leaves the default file and directory strings unloaded.
            mCustomFormatString = formatString;
            if (!String.IsNullOrEmpty(mCustomFormatString))
                return;

            // An empty format string becomes null here, so FormatUpdatedItemMessage takes the
            // localized defaults loaded below.
            mCustomFormatString = null;

            mFileFormatString = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CmdMsgCopiedFromRep);

            mDirFormatString =
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdMsgCreateDir);
        }

        internal void NotifyItemModifiedOnDisk(string path)
        {
            if (mNotifier == null)
                return;

            // Machine-readable wins over silent: when both flags are set, the raw M code is still
            // sent.
            if (CheckUpdateFlags.IsMachineReadable(mUpdateFlags))
            {
                mNotifier.NotifyRawMessage(
                    string.Empty,
                    MODIFIED, path);

                return;
            }

            if (CheckUpdateFlags.IsSilent(mUpdateFlags))
                return;

            string msg = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdMsgFileChangedInWk),
                    path);

            mNotifier.NotifyMessage(msg);
        }
        /// <summary>
        /// Only records the item for XML output; nothing reaches the notifier, and without an XML
        /// config the call does nothing.
        /// </summary>
        internal void NotifyXmlUpdatedItemIfNecessary(
            string itemFullPath, RevisionInfo revInfo,
            UpdatedItem.Type type)
        {
            if (mXmlConfig == null)
                return;

            mUpdatedItems.List.Add(
                new UpdatedItem(itemFullPath, revInfo, type));
        }
        
        /// <summary>
        /// Sends one line per updated item: a raw code and path in machine-readable mode, nothing
        /// when silent, and otherwise a formatted message. Time spent formatting and sending is
        /// added to the notify-updated timer.
        /// </summary>
        internal void NotifyUpdatedItem(
            string code, RepositorySpec repSpec,
            string itemFullPath, RevisionInfo revInfo, bool bDirectory)
        {
            if (mNotifier == null)
                return;

            if (CheckUpdateFlags.IsMachineReadable(mUpdateFlags))
            {
                mNotifier.NotifyRawMessage(
                    string.Empty,
                    code, itemFullPath);

                return;
            }

            int startTime = Environment.TickCount;

            if (CheckUpdateFlags.IsSilent(mUpdateFlags))
                return;

            // The file or directory default only matters when no custom format was given; with a
            // custom format it is passed but ignored.
            string defaultString = bDirectory ? mDirFormatString : mFileFormatString;

            string msg = FormatUpdatedItemMessage(
                repSpec, itemFullPath, revInfo, mCustomFormatString, defaultString);

            mNotifier.NotifyMessage(msg);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerNotifyUpdated,
                startTime);
        }

        /// <summary>
        /// Outside machine-readable mode no text message is sent; a deletion then only reaches the
        /// XML list, and only when an XML config exists.
        /// </summary>
        internal void NotifyDeletedItem(string itemFullPath, RevisionInfo revInfo)
        {
            if (mNotifier == null)
                return;

            if (CheckUpdateFlags.IsMachineReadable(mUpdateFlags))
            {
                mNotifier.NotifyRawMessage(
                    string.Empty,
                    DELETED, itemFullPath);

                return;
            }

            int startTime = Environment.TickCount;

            if (mXmlConfig == null)
                return;

            mUpdatedItems.List.Add(
                new UpdatedItem(itemFullPath, revInfo, UpdatedItem.Type.Deleted));


            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerNotifyUpdated,
                startTime);
        }

        /// <summary>
        /// Does not look at the notifier or the flags. A move is only recorded for XML, with the
        /// destination as Path and the origin as OldPath.
        /// </summary>
        internal void NotifyMovedItem(
            string originFullPath, string destinationFullPath,
            RevisionInfo revInfo)
        {
            if (mXmlConfig == null)
                return;
            int startTime = Environment.TickCount;

            mUpdatedItems.List.Add(
                new UpdatedItem(
                    destinationFullPath, originFullPath,
                    revInfo, UpdatedItem.Type.Moved));

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerNotifyUpdated,
                startTime);
        }

        /// <summary>
        /// Silent and machine-readable modes both skip this, so raw output carries item codes but
        /// no progress text.
        /// </summary>
        internal void NotifyDownloadingBigFile(
            RepositorySpec repSpec, string itemFullPath, long size)
        {
            if (mNotifier == null || CheckUpdateFlags.IsSilent(mUpdateFlags) ||
                CheckUpdateFlags.IsMachineReadable(mUpdateFlags))
                return;

            mNotifier.NotifyMessage(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UpdateProgressDownloadingBigFile),
                    itemFullPath,
                    SizeConverter.ConvertToSizeString(size),
                    repSpec.ToDisplayString()));
        }

        /// <summary>
        /// The same flag rules as the big-file message apply. The text gives the file count, the
        /// block size as a readable size string and the repository.
        /// </summary>
        internal void NotifyDownloadingBlock(
            RepositorySpec repSpec, int filesCount, long blockSize)
        {
            if (mNotifier == null || CheckUpdateFlags.IsSilent(mUpdateFlags) ||
                CheckUpdateFlags.IsMachineReadable(mUpdateFlags))
                return;

            mNotifier.NotifyMessage(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UpdateProgressDownloadingBlock),
                    filesCount,
                    SizeConverter.ConvertToSizeString(blockSize),
                    repSpec.ToDisplayString()));
        }

        /// <summary>
        /// Goes through the error channel with the SAME_REV key and the path as the raw field. The
        /// silent and machine-readable flags are not checked.
        /// </summary>
        internal void NotifySameRevisionFile(string path)
        {
            if (mNotifier == null)
                return;

            string msg = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdMsgFileDateNotChangedInWk),
                path);

            mNotifier.NotifyRawError(msg, "SAME_REV", path);
        }

        /// <summary>
        /// The error text comes from the localized template. The raw fields carry the
        /// UPD_FILE_ERROR key, the path and the error, so either output mode can use them.
        /// </summary>
        internal void NotifyErrorUpdatedItem(string itemFullPath, string error)
        {
            if (mNotifier == null)
                return;

            mNotifier.NotifyRawError(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CmdErrorUpdateProcessingItem),
                    itemFullPath, error), "UPD_FILE_ERROR", itemFullPath, error);
        }

        internal void NotifyRawException(
            Exception ex, string path)
        {
            NotifyException(ex, "ERROR", path);
        }

        internal void NotifyDuplicatedItemException(
            Exception ex, string path1, string path2)
        {
            NotifyException(ex, "DUP_ITEM_ERROR", path1, path2);
        }

        /// <summary>
        /// The message is localized from the exception text. When client config enables stack trace
        /// dumping, the trace is appended after two spaces. The key and the raw fields go out
        /// together with the text.
        /// </summary>
        private void NotifyException(Exception ex, string messageKey, params string[] rawFields)
        {
            if (mNotifier == null)
                return;

            string msg = Codice.CM.Common.Localization.GetCorrectExceptionMessage(ex.Message);

            if (ClientConfig.Get().DumpStackTrace())
                msg += "  " + ex.StackTrace;

            mNotifier.NotifyRawError(msg, messageKey, rawFields, msg);
        }

        /// <summary>
        /// Must run after the last notification, because items added later are not written. Without
        /// an XML config it does nothing.
        /// </summary>
        internal void FlushOutput()
        {
            if (mXmlConfig == null)
                return;

            XmlOutputSerializer.Serialize(mXmlConfig, mUpdatedItems);
        }

        /// <summary>
        /// Called once for each file queued for download, so each call also counts one file toward
        /// the total. The counters change under mStatusLock so concurrent callers don't lose
        /// increments, while the display happens outside the lock.
        /// </summary>
        internal void AddSizeToDownload(long size)
        {
            lock (mStatusLock)
            {
                mStatus.TotalFiles++;
                mStatus.TotalSize += size;
            }

            DisplayObject(mStatus);
        }

        /// <summary>
        /// Adds the bytes reported by the downloader to the downloaded total, so progress can be
        /// compared against TotalSize.
        /// </summary>
        internal void AddDownloadedSize(long size)
        {
            lock (mStatusLock)
            {
                mStatus.UpdatedSize += size;
            }

            DisplayObject(mStatus);
        }

        /// <summary>
        /// Counts one finished file, whether or not it was written correctly.
        /// </summary>
        internal void AddDownloadedFile()
        {
            lock (mStatusLock)
            {
                mStatus.UpdatedFiles++;
            }

            DisplayObject(mStatus);
        }

        /// <summary>
        /// Only raises the file total. Unlike the other counters it does not redisplay, so the new
        /// total appears with the next status change.
        /// </summary>
        internal void AddMissingFilesToDownload(int numMissingFilesToDownload)
        {
            lock (mStatusLock)
            {
                mStatus.TotalFiles += numMissingFilesToDownload;
            }
        }

        internal void NotifyCalculationEnd()
        {
            lock (mStatusLock)
            {
                mStatus.IsCalculating = false;
            }

            DisplayObject(mStatus);
        }

        internal void NotifyUpdateFinished()
        {
            lock (mStatusLock)
            {
                mStatus.IsFinished = true;
            }

            DisplayObject(mStatus);
        }

        /// <summary>
        /// Writes only when the flags ask for an update report. The line takes the form
        /// &lt;code:path&gt;; for example, code U and path /src/a.txt give &lt;U:/src/a.txt&gt;.
        /// </summary>
        internal void ReportUpdatedItem(
            string code,
            string path,
            UpdateReport report)
        {
            if (!CheckUpdateFlags.GenUpdateReport(mUpdateFlags))
                return;

            report.AddUpdatedItemLine(
                "<" + code + ":" + path + ">");
        }

        private void DisplayObject(UpdateOperationStatus status)
        {
            // Only silent mode hides the status; machine-readable mode still displays it.
            if (mNotifier == null || CheckUpdateFlags.IsSilent(mUpdateFlags))
                return;

            mNotifier.DisplayObject(status);
        }

        /// <summary>
        /// The default format gets {0} the item path and {1} the repository display string. A
        /// custom format gets {0} the path, {1} the local timestamp, {2} the owner name and {3} the
        /// changeset, which is -1 for a checked-out revision.
        /// </summary>
        static string FormatUpdatedItemMessage(
            RepositorySpec repSpec,
            string itemFullPath,
            RevisionInfo revInfo,
            string customFormatString,
            string defaultFormatString)
        {
            if (customFormatString == null)
                return string.Format(
                    defaultFormatString, itemFullPath, repSpec.ToDisplayString());

            return string.Format(
                customFormatString,
                itemFullPath,
                revInfo.LocalTimeStamp,
                UpdatedItem.GetOwner(revInfo),
                UpdatedItem.GetChangeset(revInfo));
        }

        /// <summary>
        /// Guards every read-modify-write of the mStatus counters and flags.
        /// </summary>
        private readonly object mStatusLock = new object();
        private UpdateOperationStatus mStatus;
        private readonly ICmdNotifier mNotifier;
        private readonly UpdateFlags mUpdateFlags;
        private readonly XmlOutputConfig mXmlConfig;
        private readonly string mCustomFormatString;
        private readonly string mFileFormatString;
        private readonly string mDirFormatString;

        /// <summary> Modified            : M </summary>
        public const string MODIFIED = "M";
        /// <summary> Updated             : U </summary>
        public const string UPDATED = "U";
        /// <summary> Created             : C </summary>
        public const string CREATED = "C";
        /// <summary> Deleted             : D </summary>
        public const string DELETED = "D";

        /// <summary>
        /// Filled only when mXmlConfig is set, and written out by FlushOutput.
        /// </summary>
        private readonly UpdatedItems mUpdatedItems = new UpdatedItems();
    }

    /// <summary>
    /// A container class which contains the <seealso cref="UpdatedItem"/> list.
    /// </summary>
    public class UpdatedItems
    {
        /// <summary>
        /// The stored items list.
        /// </summary>
        public System.Collections.Generic.List<UpdatedItem> List =
            new System.Collections.Generic.List<UpdatedItem>();
    }

    /// <summary>
    /// A container class which contains all the necessary parameter to store
    /// a updated item state in the <seealso cref="UpdatedItems.List"/> container.
    /// </summary>
    public class UpdatedItem
    {
        /// <summary>
        /// The item path.
        /// </summary>
        public string Path;
        /// <summary>
        /// The user name owner of the item.
        /// </summary>
        public string User;
        /// <summary>
        /// Item changeset.
        /// </summary>
        public long Changeset;
        /// <summary>
        /// The item modified date.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Date")]
        public string XmlDate;
        /// <summary>
        /// Origin item path. Only use for <seealso cref="UpdatedItem.Type.Moved"/> changes.
        /// </summary>
        public string OldPath;
        /// <summary>
        /// Item change type.
        /// </summary>
        public Type ChangeType;

        /// <summary>
        /// The currently possible <see cref="UpdatedItem.ChangeType"/> values.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// An item current revision has been added.
            /// </summary>
            Added,
            /// <summary>
            /// An item current revision has been changed.
            /// </summary>
            Changed,
            /// <summary>
            /// An item current revision has been deleted.
            /// </summary>
            Deleted,
            /// <summary>
            /// An item current revision has been moved.
            /// </summary>
            Moved
        }

        /// <summary>
        /// Public constructor for XML Serialization only. Do not use
        /// </summary>
        public UpdatedItem()
        {
        }

        /// <summary>
        /// Creates a <see cref="UpdatedItem"/> with the provided parameters.
        /// </summary>
        /// <param name="path">The updated item path.</param>
        /// <param name="revInfo">The updated item revision information.</param>
        /// <param name="changeType">The kind of change affecting the item.</param>
        public UpdatedItem(string path, RevisionInfo revInfo, Type changeType)
        {
            Path = path;
            // The revision's owner id is resolved to a user name on the default server.
            User = GetOwner(revInfo);
            // A checked-out revision gives -1 here instead of a changeset number; see
            // GetChangeset.
            Changeset = GetChangeset(revInfo);
            // The date is kept as a preformatted string and serialized under the Date element.
            XmlDate = XmlOutputSerializer.DateToString(revInfo.LocalTimeStamp);
            ChangeType = changeType;
        }

        /// <summary>
        /// Creates a <see cref="UpdatedItem"/> with the provided parameters.
        /// ONLY for <see cref="ChangeType"/>.<see cref="Type.Moved"/> operations.
        /// </summary>
        /// <param name="path">The updated item path.</param>
        /// <param name="oldPath">The item path before the move operation.
        /// Required for <seealso cref="Type.Moved"/> size items.</param>
        /// <param name="revInfo">The updated item revision information.</param>
        /// <param name="changeType">The kind of change affecting the item.</param>
        public UpdatedItem(string path, string oldPath,
            RevisionInfo revInfo, Type changeType)
            : this(path, revInfo, changeType)
        {
            // The shared constructor fills the other fields first, so a moved item is built the
            // same way as any other and only gains OldPath.
            OldPath = oldPath;
        }

        internal static string GetOwner(RevisionInfo revInfo)
        {
            return UserInfo.Get().GetNameFromSeidOnDefaultServer(revInfo.Owner);
        }

        internal static long GetChangeset(RevisionInfo revInfo)
        {
            // Checked-out revisions report -1 instead of their Changeset value, in both the XML
            // items and custom-format messages.
            return revInfo.CheckedOut ? -1 : revInfo.Changeset;
        }

        /// <summary>
        /// Allows to check if the current <see cref="OldPath"/> value should be added
        /// to the serialized XML data.
        /// </summary>
        /// <returns><c>True</c> if the OldPath has to be serialized.</returns>
        public bool ShouldSerializeOldPath()
        {
            // XmlSerializer calls ShouldSerialize methods by naming convention, so the OldPath
            // element is written only when OldPath is non-empty, which is the case for moved
            // items.
            return !String.IsNullOrEmpty(OldPath);
        }
    }
}
