/*
 * Carries a protection change onto the Exec modifier of a Perforce file type. It derives
 * executability before and after the change from the protection bits. Only when they differ does
 * it either set Exec or fetch the current metadata and clear Exec from it. Provider errors are
 * logged as warnings instead of being raised.
 */
using System;

using Codice.LogWrapper;

namespace Codice.Foreign.P4
{
    class P4ExecutionAttributeSetter
    {
        internal P4ExecutionAttributeSetter(P4Provider provider)
        {
            mProvider = provider;
        }

        internal void UpdateExecutionAttribute(
            ForeignChangeFsProtectionChange change, string diskPath)
        {
            bool bIsExecutable = IsExecutable(change.PreviousFsProtection);
            bool bNewIsExecutable = IsExecutable(change.FsProtection);

            // No transition means nothing to update; for example, 0755 and 0700 both keep the
            // owner execute bit.
            if (bIsExecutable == bNewIsExecutable)
                return;

            if (bNewIsExecutable)
            {
                AddExecutionAttribute(diskPath);
                return;
            }

            RemoveExecutionAttribute(diskPath);
        }

        bool IsExecutable(int fsProtection)
        {
            // -1 means no protection value and counts as not executable.
            if (fsProtection == -1)
                return false;

            // The mask 1|8|64 is octal 0111, the execute bits for others, group and owner. 0644
            // (420) gives 0, while 0744 (484) has bit 64 set and counts as executable.
            return (fsProtection & EXECUTION_FS_PROTECTION_MASK) != 0;
        }

        void AddExecutionAttribute(string diskPath)
        {
            try
            {
                // Sends just the Exec modifier with an Unspecified base type, not the file's
                // current type.
                Tasks.CommandLine.P4FileMetaData metaData = new Tasks.CommandLine.P4FileMetaData()
                {
                    HeadType = Tasks.CommandLine.P4BaseFileType.Unspecified,
                    HeadTypeModifiers = Tasks.CommandLine.P4FileTypeModifier.Exec
                };

                mProvider.SetFileType(diskPath, metaData);
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "The execution attribute cannot be set for {0}. Reason:{1}",
                    diskPath, e.Message);
            }
        }

        void RemoveExecutionAttribute(string diskPath)
        {
            try
            {
                // Reads the file's current metadata, with -1 as the changelist argument, so its
                // other modifiers are kept when Exec is removed.
                Tasks.CommandLine.P4FileMetaData metaData = mProvider.GetFileMetaData(
                    diskPath, -1);

                if (metaData == null)
                    return;

                // Nothing needs writing back when Exec is already absent.
                if ((metaData.HeadTypeModifiers & Tasks.CommandLine.P4FileTypeModifier.Exec) !=
                    Tasks.CommandLine.P4FileTypeModifier.Exec)
                    return;

                metaData.HeadTypeModifiers = RemoveExec(metaData.HeadTypeModifiers);
                mProvider.SetFileType(diskPath, metaData);
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "The execution attribute cannot be set for {0}. Reason:{1}",
                    diskPath, e.Message);
            }
        }

        Tasks.CommandLine.P4FileTypeModifier RemoveExec(Tasks.CommandLine.P4FileTypeModifier modifiers)
        {
            // Clears only the Exec bit, so Exec combined with another modifier leaves just that
            // other modifier.
            int newModifiers = (int)modifiers & ~(int)Tasks.CommandLine.P4FileTypeModifier.Exec;

            modifiers = (Tasks.CommandLine.P4FileTypeModifier)newModifiers;
            return (Tasks.CommandLine.P4FileTypeModifier)newModifiers;
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");

        const int EXECUTION_FS_PROTECTION_MASK = 1 | 8 | 64;

        P4Provider mProvider;
    }
}
