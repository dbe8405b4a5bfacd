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
        /// Derived classes can override this to give other text. By default it returns the enum
        /// member's name.
        /// </summary>
        public virtual string StatusString
        {
            get { return mStatus.ToString();  }
        }

        public EnumCheckinStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }
    }
}
