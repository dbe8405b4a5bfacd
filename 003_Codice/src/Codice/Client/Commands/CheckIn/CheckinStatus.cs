/*
 * Reports checkin progress through the stage in Status, byte counts and the current upload block,
 * and StatusString turns the stage into localized text.
 */
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinStatus
    {
        private EnumCheckinStatus mStatus;

        public long TotalSize;
        public long TransferredSize;
        public CurrentUploadBlock CurrentCheckinBlock;

        /// <summary>
        /// Derived classes can override this to give other text. By default it returns the
        /// stage's message text.
        /// </summary>
        public virtual string StatusString
        {
            get
            {
                // Only Finished and WaitingForUpload have their own text; every other enum value
                // falls back to the starting message.
                if (mStatus == EnumCheckinStatus.Finished)
                    return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckinStatusFinished);

                return BaseCommandsLocalization.GetString(mStatus == EnumCheckinStatus.WaitingForUpload ?
                    BaseCommandsLocalization.Name.CheckinStatusUploading :
                    BaseCommandsLocalization.Name.CheckinStatusStarting);
            }
        }

        public EnumCheckinStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }
    }
}
