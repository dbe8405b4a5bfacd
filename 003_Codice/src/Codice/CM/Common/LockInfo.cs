/*
 * An immutable snapshot of one lock. It holds the repository and item, the destination and holder
 * branch and revision, the status, the path, the owner data, the workspace and a raw UTC tick
 * count. Every field is readonly and is set once by the constructor.
 */
using System;

namespace Codice.CM.Common
{
    public class LockInfo
    {
        public readonly RepId RepId;
        public readonly long ItemId;
        public readonly Guid ItemGuid;
        public readonly long DestinationBranchId;
        public readonly long DestinationRevisionId;
        public readonly long HolderBranchId;
        public readonly long HolderRevisionId;
        public readonly LockStatus Status;
        public readonly string CmPath;
        public readonly string SEIDData;
        public readonly string WkName;
        public readonly Guid WkGuid;
        /// <summary>
        /// Raw ticks rather than a DateTime; nothing here converts them.
        /// </summary>
        public readonly long UtcTicks;

        /// <summary>
        /// Stored as a byte: Locked is 0 and Retained is 1.
        /// </summary>
        public enum LockStatus : byte
        {
            Locked = 0,
            Retained = 1,
        }

        public LockInfo(
            RepId repId,
            long itemId,
            Guid itemGuid,
            long destinationBranchId,
            long destinationRevisionId,
            long holderBranchId,
            long holderRevisionId,
            LockStatus status,
            string cmPath,
            string seidData,
            string wkName,
            Guid wkGuid,
            long utcTicks)
        {
            RepId = repId;
            ItemId = itemId;
            ItemGuid = itemGuid;
            DestinationBranchId = destinationBranchId;
            DestinationRevisionId = destinationRevisionId;
            HolderBranchId = holderBranchId;
            HolderRevisionId = holderRevisionId;
            Status = status;
            CmPath = cmPath;
            SEIDData = seidData;
            WkName = wkName;
            WkGuid = wkGuid;
            UtcTicks = utcTicks;
        }
    }
}
