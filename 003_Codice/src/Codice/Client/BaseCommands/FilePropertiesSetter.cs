/*
 * Applies file system properties to one file after it has been written: its modification time, its
 * protection bits and its read-only attribute. Every step that changes the file first clears the
 * read-only attribute through MakeWritable.
 */
using System;

namespace Codice.Client.BaseCommands
{
    public class FilePropertiesSetter
    {
        public FilePropertiesSetter(
            string filePath,
            DateTime revisionUtcTimeStamp,
            bool bSetRevDateToFile,
            bool bSupportSmbWorkspaces,
            bool bKeepWritable)
        {
            mFilePath = filePath;
            mRevisionUtcTimeStamp = revisionUtcTimeStamp;
            mbSetRevDateToFile = bSetRevDateToFile;
            mbSupportSmbWorkspaces = bSupportSmbWorkspaces;
            mbKeepWritable = bKeepWritable;
        }

        /// <summary>
        /// Picks the time in this order: the revision's UTC timestamp when requested; otherwise the
        /// current UTC time when SMB workspaces are supported. Failing both, the file's current
        /// last write time is read and returned without the file being touched.
        /// </summary>
        public DateTime SetFileTime()
        {
            if (mbSetRevDateToFile)
            {
                SetFileTime(mRevisionUtcTimeStamp);
                return mRevisionUtcTimeStamp;
            }

            if (mbSupportSmbWorkspaces)
            {
                DateTime utcNow = DateTime.UtcNow;
                SetFileTime(utcNow);
                return utcNow;
            }

            return BaseServices.GetLastWriteTimeUtc(mFilePath);
        }

        /// <summary>
        /// Nothing changes when BaseServices reports that the given protection needs no setting.
        /// </summary>
        public void SetFsProtection(int fsProtection)
        {
            if (!BaseServices.NeedSetItemFsProtection(fsProtection))
                return;

            MakeWritable();

            BaseServices.SetItemFSProtection(
                mFilePath, false, fsProtection, true);
        }

        public void SetReadOnlyAttributes()
        {
            // When the file must stay writable, only the read-only attribute is cleared; otherwise
            // the read-only attribute is set.
            if (mbKeepWritable)
            {
                MakeWritable();
                return;
            }

            BaseServices.SetReadOnlyAttributes(mFilePath);
        }

        void MakeWritable()
        {
            // The flag is set once and never reset, so the attribute is cleared at most once per
            // instance.
            if (mbMadeWritable)
                return;

            BaseServices.SetNonReadOnlyAttributes(mFilePath);
            mbMadeWritable = true;
        }

        void SetFileTime(DateTime utcTime)
        {
            MakeWritable();
            // The stored time is UTC and is converted to local time before being passed to
            // BaseServices.SetFileTime.
            BaseServices.SetFileTime(mFilePath, utcTime.ToLocalTime());
        }

        bool mbMadeWritable;

        readonly string mFilePath;
        readonly DateTime mRevisionUtcTimeStamp;
        readonly bool mbSetRevDateToFile;
        readonly bool mbSupportSmbWorkspaces;
        readonly bool mbKeepWritable;
    }
}
