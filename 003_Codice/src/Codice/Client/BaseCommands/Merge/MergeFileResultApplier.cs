/*
 * Copies a merge result file onto its destination path and handles symlinks separately. For a
 * regular file it clears the destination's read-only attribute and overwrites the file. For a
 * symlink it sets the link's target, which it reads either from a real link at the source or from
 * the single line of a file that holds the target text.
 */
using Codice.Client.BaseCommands.Merge.ApplyMergeOperations;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

using System;
using System.IO;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class MergeFileResultApplier
    {
        /// <summary>
        /// Returns true when dst equals src, because the result is already in place. A copy failure
        /// is logged and rethrown rather than returned as false.
        /// </summary>
        internal static bool ApplyResult(
            string src,
            string dst,
            EnumRevisionType type,
            ApplyMerge.INotifyMessage notifyMergeMsg)
        {
            // Runs before the same-path check, so even a result that is already in place loses its
            // read-only attribute.
            BaseServices.SetNonReadOnlyAttributes(dst);

            if (dst == src)
                return true;

            if (type == EnumRevisionType.enSymLink)
                return SymlinkCopy(src, dst, notifyMergeMsg);

            try
            {
                BaseServices.CopyFile(src, dst, true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error copying [{0}] to [{1}]. {2}", src, dst, ex.Message);
                throw;
            }
            return true;
        }

        private static bool SymlinkCopy(
            string src,
            string dst,
            ApplyMerge.INotifyMessage notifyMergeMsg)
        {
            // Without symlink support, the source is copied as a plain file.
            if (!SymlinkSupport.IsUnixOrEnabled())
            {
                File.Copy(src, dst, true);
                return true;
            }

            string target;
            if (Platform.IsSymlink(src))
            {
                target = Platform.GetSymlinkTarget(src);
                return BaseServices.Symlink.Update(dst, target);
            }

            // The text file must hold exactly one line, the target. A second line notifies the
            // caller and returns false without changing dst.
            using (StreamReader sr = new StreamReader(src))
            {
                target = sr.ReadLine();
                if (sr.ReadLine() != null)
                {
                    ApplyMergeOperations.Notify.MultipleLinkTargets(dst, notifyMergeMsg);
                    return false;
                }
            }
            return BaseServices.Symlink.Update(dst, target);
        }

        private static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
