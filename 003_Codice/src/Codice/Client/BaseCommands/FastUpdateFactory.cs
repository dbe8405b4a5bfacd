/*
 * Creates a FastUpdateCmdImpl wired to the shared connection's workspace tree, selector and
 * operations handlers and to the global transaction manager. New adapter instances cover the merge
 * finder, working-branch, tree and connection providers and the trigger runner. Only the progress
 * and notifier come from the caller.
 */
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands.Triggers;

using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateFactory
    {
        internal static FastUpdateCmdImpl BuildFastUpdateCmdImpl(
            FastUpdateProgress progress,
            ICmdNotifier notifier)
        {
            return new FastUpdateCmdImpl(
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetSelectorHandler(),
                CmConnection.Get().GetOperationsHandler(),
                TransactionManager.Get(),
                new MergeFinder(),
                new ExpansionRulesMergeProvider(),
                new TreeProvider(),
                new ConnectionProvider(),
                new FastUpdateTriggerRunner(),
                progress,
                notifier);
        }
    }
}
