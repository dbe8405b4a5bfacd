/*
 * Builds localized merge messages and sends them to an optional notifier. Every method returns
 * without doing anything when the notifier is null. Errors are sent raw with an argument array of
 * the "ERROR" prefix followed by the text. The going-to-merge message carries "DO_MERGE" and the
 * path.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class Notify
    {
        internal static void DiscardedNotLoadedItem(
            Difference srcDiff,
            RepositorySpec repSpec,
            ApplyMerge.INotifyMessage notifier)
        {
            if (notifier == null)
                return;

            // A null or empty path falls back to the item id, so a discarded item is still
            // identified, together with its changeset and the not-loaded reason.
            notifier.NotifyMsg(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedMergeFormat),
                ((srcDiff.Path != null && srcDiff.Path != string.Empty) ?
                    srcDiff.Path :
                    srcDiff.ItemId.ToString()),
                GetDiffChangeset.Get(srcDiff, repSpec),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedMergeNotloaded)));
        }

        internal static void MultipleLinkTargets(
            string path, ApplyMerge.INotifyMessage notifier)
        {
            if (notifier == null)
                return;

            string error = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MergeResultMultipleLinkTargets), path);

            notifier.NotifyRawError(error, new object[] {
                ERROR_MSG_PREFIX,
                error
            });
        }

        internal static void CantLocateItemHandler(ApplyMerge.INotifyMessage notifier)
        {
            if (notifier == null)
                return;

            string error = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CmdErrorNotLocateItemhandler);

            notifier.NotifyRawError(error, new object[] {
                ERROR_MSG_PREFIX,
                error
            });
        }

        internal static void GoingToMerge(string path, ApplyMerge.INotifyMessage notifier)
        {
            if (notifier == null)
                return;

            notifier.NotifyMerge(
                string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CmdMsgMergeGoingtomerge), path),
                new object[] {
                    "DO_MERGE",
                    path
                });
        }

        /// <summary>
        /// First element of the argument array for every raw error sent by this class.
        /// </summary>
        const string ERROR_MSG_PREFIX = "ERROR";
    }
}
