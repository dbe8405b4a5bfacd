/*
 * Holds the progress of a checkin or shelve for readers on other threads. Status and the current
 * upload block are read and written under mLock. The size figures are read from an UploadInfo
 * created in the constructor. The two status-string methods turn the current status into localized
 * text, one set of strings for checkin and one for shelve.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.Commands;

namespace Codice.Client.GameUI.Checkin
{
    public class CheckinProgress
    {
        /// <summary>
        /// Status starts at Starting and is changed only through the Status setter.
        /// </summary>
        public enum CheckinStatus
        {
            Starting,
            Uploading,
            Confirming,
            RestoringFilePermissions,
            Finished
        }

        /// <summary>
        /// Both accessors take mLock, so a reader on another thread gets the value as last written.
        /// </summary>
        public CheckinStatus Status
        {
            get { lock (mLock) { return mStatus; } }
            set { lock (mLock) { mStatus = value; } }
        }

        internal UploadInfo UploadInfo { get { return mUploadInfo; } }

        /// <summary>
        /// Neither size property takes mLock; both read straight from UploadInfo. UploadedSize asks
        /// for the transferred size again on every read.
        /// </summary>
        public long SizeToUpload { get { return mUploadInfo.TotalSize; } }

        public long UploadedSize { get { return mUploadInfo.GetTransferredSize(); } }

        public CurrentUploadBlock CurrentCheckinBlock
        {
            get { lock (mLock) { return mCurrentCheckinBlock; } }
            set { lock (mLock) { mCurrentCheckinBlock = value; } }
        }

        /// <summary>
        /// mLock guards only this field and mCurrentCheckinBlock.
        /// </summary>
        CheckinStatus mStatus = CheckinStatus.Starting;
        // Currently being transfered block
        CurrentUploadBlock mCurrentCheckinBlock;
        UploadInfo mUploadInfo;
        object mLock = new object();

        public CheckinProgress()
        {
            mUploadInfo = new UploadInfo();
        }

        /// <summary>
        /// Each status maps to a checkin-specific localized string. The empty string at the end is
        /// returned only for a value outside the five declared ones.
        /// </summary>
        public string GetStatusStringForCheckin()
        {
            switch (mStatus)
            {
                case CheckinStatus.Starting:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckinStatusStarting);
                case CheckinStatus.Uploading:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckinStatusUploading);
                case CheckinStatus.Confirming:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckinStatusConfirming);
                case CheckinStatus.RestoringFilePermissions:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckinStatusRestoringpermissions);
                case CheckinStatus.Finished:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckinStatusFinished);
            }

            return string.Empty;
        }

        /// <summary>
        /// Same mapping as GetStatusStringForCheckin, but using the shelve wording.
        /// </summary>
        public string GetStatusStringForShelve()
        {
            switch (mStatus)
            {
                case CheckinStatus.Starting:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShelveStatusStarting);
                case CheckinStatus.Uploading:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShelveStatusUploading);
                case CheckinStatus.Confirming:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShelveStatusConfirming);
                case CheckinStatus.RestoringFilePermissions:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShelveStatusRestoringPermissions);
                case CheckinStatus.Finished:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ShelveStatusFinished);
            }

            return string.Empty;
        }
    }
}
