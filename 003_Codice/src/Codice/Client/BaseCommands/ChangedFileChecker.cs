/*
 * Decides whether a workspace file differs from its stored local info, going from the cheapest
 * test to the most costly: missing info, then size, then timestamp to the second, then a content
 * hash when forced or enabled in client config. IsChanged reads size and date from disk and
 * records its time in StatTimer. The FsNode variants take size and date from an already read node
 * and can report whether the hash was computed. A matching timestamp ends the check as unchanged,
 * while a differing timestamp without a content check counts as changed.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public static class ChangedFileChecker
    {
        public static bool IsChanged(
            FileLocalInfo wkLocalInfo, string path, bool bIsVfs, bool bForceCheckContent)
        {
            int iStart = StatTimer.GetTime();

            try
            {
                // With no stored info there is nothing to compare against, so the file counts as
                // changed.
                if (wkLocalInfo == null)
                    return true;

                if (IsSizeChanged(wkLocalInfo.Size, path))
                    return true;

                if (IsSameDate(wkLocalInfo.UtcTimestamp, BaseServices.GetLastWriteTimeUtc(path)))
                    return false;

                if (!bForceCheckContent && !Common.ClientConfig.Get().CheckFileContentForChanged())
                    return true;

                return !IsSameContent(path, wkLocalInfo.Hash, bIsVfs);
            }
            finally
            {
                // This runs in finally, so the timer is updated on every early return and on
                // exceptions too.
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerCheckChanged, iStart);
            }
        }

        public static bool IsChangedFsNode(
            FileLocalInfo wkLocalInfo, string path, Common.FsNode fsNode, bool bIsVfs, bool bForceCheckContent)
        {
            bool bWasContentChecked;
            return IsFsNodeChangedAndItsContentChecked(
                wkLocalInfo, path, fsNode, bIsVfs, bForceCheckContent, out bWasContentChecked);
        }

        public static bool IsFsNodeChangedAndItsContentChecked(
            FileLocalInfo wkLocalInfo,
            string path,
            Common.FsNode fsNode,
            bool bIsVfs,
            bool bForceCheckContent,
            out bool bWasContentChecked)
        {
            bWasContentChecked = false;

            if (wkLocalInfo == null)
                return true;

            if (IsSizeChanged(wkLocalInfo.Size, fsNode.Size, fsNode.IsSymlink))
                return true;

            if (IsSameDate(wkLocalInfo.UtcTimestamp, fsNode.LastModifiedUtc))
                return false;

            if (!bForceCheckContent && !Common.ClientConfig.Get().CheckFileContentForChanged())
                return true;

            bWasContentChecked = true;
            return !IsSameContent(path, wkLocalInfo.Hash, bIsVfs);
        }

        internal static bool IsSameContent(string path, HashInfo hash, bool bIsVfs)
        {
            int iStart = StatTimer.GetTime();

            // The hash is computed with the stored hash's algorithm so that the two values are
            // comparable.
            HashInfo localHash = BaseServices.CalcHashInfo(path, bIsVfs, hash.HashAlgorithm);
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerChangedCalcHash, iStart);
            return localHash.Equals(hash);
        }

        static bool IsSizeChanged(long wkSize, string path)
        {
            if (IsSuspiciousSize(wkSize))
                return false;

            // The config check comes before CalcFileSize, so a disabled size check never reads the
            // file.
            if (!Common.ClientConfig.Get().CheckRevisionMetadataSize())
                return false;

            long localSize = BaseServices.CalcFileSize(path, true);

            if (wkSize == localSize)
                return false;

            // A size mismatch on a symlink does not count as a change.
            return !Common.Platform.IsSymlink(path);
        }

        static bool IsSizeChanged(long wkSize, long localSize, bool bIsSymlink)
        {
            if (IsSuspiciousSize(wkSize))
                return false;

            if (wkSize == localSize)
                return false;

            if (bIsSymlink)
                return false;

            return Common.ClientConfig.Get().CheckRevisionMetadataSize();
        }

        static bool IsSameDate(DateTime wkTimeUtc, DateTime fsTimeUtc)
        {
            // Both times are rebuilt from their components down to whole seconds, so 10:00:05.9
            // and 10:00:05.1 match while 10:00:05.9 and 10:00:06.0 do not.
            DateTime dateWk = new DateTime(wkTimeUtc.Year,
                wkTimeUtc.Month, wkTimeUtc.Day, wkTimeUtc.Hour, wkTimeUtc.Minute, wkTimeUtc.Second, DateTimeKind.Utc);

            DateTime dateOnFs = new DateTime(fsTimeUtc.Year,
                fsTimeUtc.Month, fsTimeUtc.Day, fsTimeUtc.Hour, fsTimeUtc.Minute, fsTimeUtc.Second, DateTimeKind.Utc);

            return dateWk.Equals(dateOnFs);
        }

        static bool IsSuspiciousSize(long size)
        {
            // A stored size of -1 disables the size test, leaving the decision to date and
            // content.
            return size == -1;
        }
    }
}
