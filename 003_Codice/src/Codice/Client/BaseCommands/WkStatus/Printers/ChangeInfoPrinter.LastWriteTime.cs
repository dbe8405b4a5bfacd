using System;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static partial class ChangeInfoPrinter
    {
        /// <summary>
        /// In local time: the date of the item on disk; for an item missing on disk, the date of
        /// its revision, or of the path itself when it has none.
        /// </summary>
        internal static DateTime GetLastWriteTime(ChangeInfo changeInfo)
        {
            if (!changeInfo.LocalInfo.IsMissing)
                return changeInfo.LocalInfo.LastModifiedUtc.ToLocalTime();

            if (changeInfo.RevInfo != null)
                return changeInfo.RevInfo.LocalTimeStamp;

            return BaseServices.GetLastWriteTimeUtc(changeInfo.Path).ToLocalTime();
        }
    }
}
