/*
 * Computes the size and last-modified texts shown for a change in status output. The size comes
 * from local data, from a recomputed file size or from revision data.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static partial class ChangeInfoPrinter
    {
        public static string GetSizeString(ChangeInfo changeInfo)
        {
            if (changeInfo.IsDirectory)
                return string.Empty;

            return BaseServices.GetFileSizeStr(GetSize(changeInfo));
        }

        /// <summary>
        /// Directories report 0. A file present locally uses its local size. A missing file that
        /// has no revision info, or that counts as added, is measured with CalcFileSize on its
        /// path. Any other missing file uses the revision size.
        /// </summary>
        public static long GetSize(ChangeInfo changeInfo)
        {
            if (changeInfo.IsDirectory)
                return 0;

            if (!changeInfo.LocalInfo.IsMissing)
                return changeInfo.LocalInfo.Size;

            if (changeInfo.RevInfo == null ||
                ChangeInfoType.IsAdded(changeInfo))
                return BaseServices.CalcFileSize(changeInfo.Path, true);

            return changeInfo.RevInfo.Size;
        }

        public static string GetLastModifiedString(ChangeInfo change)
        {
            return Time.GetTimeAgoString(GetLastWriteTime(change));
        }
    }
}
