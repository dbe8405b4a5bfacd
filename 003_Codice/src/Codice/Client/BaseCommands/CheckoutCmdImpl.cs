/*
 * Validates and normalizes the paths to check out, runs the client checkout "before" triggers, and
 * asks the operations handler to check the paths out. It then clears the read-only attribute on
 * the returned files and runs the "after" triggers. CheckoutModifiers flags steer each stage: they
 * can skip input checks, drop cloaked paths, skip triggers, or turn per-item failures into
 * ItemError entries in the result's SkippedErrors instead of exceptions. Only SkipLock,
 * SkipUnderModifiableXlinkCheck and IgnoreFailed are passed on to the operation itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Triggers;

using Codice.CM.Common;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class CheckoutCmdImpl : CmdImpl
    {
        public CheckoutCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// The "before" trigger sees the validated input paths, while the "after" trigger sees the
        /// names of the nodes the checkout returned. An exception from the "before" trigger is not
        /// caught, so it stops the checkout before anything is changed.
        /// </summary>
        internal WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo, string[] paths, SEID author, CheckoutModifiers options)
        {
            // CheckInput runs before any WkCheckoutResult exists, so the failures it tolerates
            // wait here until DoCheckOut returns.
            var skippedErrors = new List<ItemError>();

            IList<string> checkInputPaths = paths;
            if (!IsOptionEnabled(CheckoutModifiers.SkipInputChecks, options))
            {
                checkInputPaths = CheckInput(paths, options, skippedErrors);

                // Cloaked paths are dropped only when SkipCloakedCheck is set and only inside this
                // block, so SkipInputChecks bypasses this filter too.
                if (IsOptionEnabled(CheckoutModifiers.SkipCloakedCheck, options))
                    checkInputPaths = SkipCloakedPaths(wkInfo, checkInputPaths);
            }

            if (!IsOptionEnabled(CheckoutModifiers.SkipTriggersExecution, options))
            {
                TriggerManager.RunCheckOutTriggers(
                    wkInfo, EnumTriggerType.clientcheckout, EnumTriggerEventType.before,
                    string.Empty, checkInputPaths);
            }

            WkCheckoutResult result = DoCheckOut(
                wkInfo, checkInputPaths.ToArray(), author, options);

            // sum the skipped errors of input validation with checkout internal ones
            if (skippedErrors.Count > 0)
                result.SkippedErrors.AddRange(skippedErrors);

            if (IsOptionEnabled(CheckoutModifiers.SkipTriggersExecution, options))
                return result;

            // Only a CmAfterTriggerException becomes a message on the result, and the completed
            // checkout is still returned; any other exception propagates even though the checkout
            // already happened.
            try
            {
                TriggerManager.RunCheckOutTriggers(
                    wkInfo, EnumTriggerType.clientcheckout, EnumTriggerEventType.after,
                    string.Empty, GetCheckedOutPaths(result));
            }
            catch (CmAfterTriggerException ex)
            {
                result.AddTriggerMsg(ex);
            }

            return result;
        }

        static private List<string> GetCheckedOutPaths(WkCheckoutResult coResult)
        {
            var result = new List<string>();
            if (coResult == null)
                return result;

            foreach (WorkspaceTreeNode node in coResult.WkNodes)
                result.Add(node.Name);

            return result;
        }

        /// <summary>
        /// Without IgnoreFailed the first failure propagates, including one thrown while
        /// normalizing. With it, the failure is recorded under the path as given, not the
        /// normalized one. For example, with IgnoreFailed the inputs "a", "a" and a missing "b"
        /// give one normalized entry for "a" and one ItemError for "b".
        /// </summary>
        public static List<string> CheckInput(
            string[] paths, CheckoutModifiers options, List<ItemError> skippedErrors)
        {
            List<string> result = new List<string>();
            HashSet<string> pathSet = new HashSet<string>();

            bool bProcessSymlinks = IsOptionEnabled(CheckoutModifiers.ProcessSymlinks, options);

            foreach (string path in paths)
            {
                try
                {
                    string cleanedPath = bProcessSymlinks
                        ? Platform.GetSymLinkPath(path) : Platform.GetPath(path);

                    symlinkLog.DebugFormat("Checkinput: {0} path {1}", path, cleanedPath);

                    // The set uses the default ordinal comparer, so paths differing only in letter
                    // case count as different. The repeat check comes before the existence check,
                    // so a missing path given twice yields one error.
                    if (pathSet.Contains(cleanedPath))
                        continue;

                    pathSet.Add(cleanedPath);

                    if (!BaseServices.IsOnDisk(cleanedPath))
                        throw new CmException(
                            "CMD_GENERIC_ITEMDOESNOTEXIST", cleanedPath);

                    result.Add(cleanedPath);
                }
                catch (Exception ex)
                {
                    if (!IsOptionEnabled(CheckoutModifiers.IgnoreFailed, options))
                        throw;

                    skippedErrors.Add(new ItemError(path, ex));
                }
            }
            return result;
        }

        public static IList<string> SkipCloakedPaths(WorkspaceInfo wkInfo, IList<string> paths)
        {
            // An empty list is returned as-is without building the filter; otherwise a new array
            // holds the paths for which IsCloaked is false.
            if (paths.Count == 0)
                return paths;

            WkCloakedFilesFilter cloakedFilesFilter =
                WkCloakedFilesFilter.CreateForWorkspace(
                    Codice.Client.BaseCommands.Config.GlobalConfig.Instance, wkInfo, true);

            return paths.Where(path => !cloakedFilesFilter.IsCloaked(path)).ToArray();
        }

        /// <summary>
        /// A CmCheckoutExclusiveException is rethrown as a plain System.Exception whose message is
        /// the original message followed by one line per entry of GetRevisionCheckouts; other
        /// exceptions pass through unchanged.
        /// </summary>
        internal static WkCheckoutResult RunCheckout(
            WorkspaceInfo wkInfo, string [] paths, OpCheckoutOptions options, IOperationsHandler opHandler)
        {
            try
            {
                return opHandler.OpCheckout(wkInfo, paths, options);
            }
            catch (CmCheckoutExclusiveException ex)
            {
                StringBuilder message = new StringBuilder();
                message.Append(ex.Message);

                if (ex.GetRevisionCheckouts() != null)
                {
                    foreach (RevisionCheckoutInfo info
                                in ex.GetRevisionCheckouts())
                    {
                        message.Append("\r\n");

                        // Entries with workspace info use the detailed format with path, owner
                        // name, workspace name and CmEnvironment.MachineName; entries with only a
                        // path use the short format; entries with neither still add an empty line.
                        if (info.wkInfo != null)
                        {
                            message.AppendFormat(
                                BaseCommandsLocalization.GetString(
                                    BaseCommandsLocalization.Name.ExclusiveCheckoutDetail),
                                info.wkPath,
                                UserInfo.Get().GetNameFromSeidOnDefaultServer(
                                    info.revInfo.Owner),
                                info.wkInfo.Name,
                                CmEnvironment.MachineName);
                        }
                        else if (info.wkPath != null)
                        {
                            message.AppendFormat(
                                BaseCommandsLocalization.GetString(
                                    BaseCommandsLocalization.Name.ExclusiveCheckoutDetailShort),
                                info.wkPath,
                                UserInfo.Get().GetNameFromSeidOnDefaultServer(
                                    info.revInfo.Owner));
                        }
                    }
                }

                throw new System.Exception(message.ToString());
            }
        }

        /// <summary>
        /// For example, SkipLock | IgnoreFailed | ProcessSymlinks becomes
        /// OpCheckoutOptions.SkipLock | OpCheckoutOptions.IgnoreFailed, since ProcessSymlinks has
        /// no counterpart here.
        /// </summary>
        static OpCheckoutOptions GetOpCheckoutOptions(CheckoutModifiers options)
        {
            OpCheckoutOptions opCoOptions = OpCheckoutOptions.None;

            if (IsOptionEnabled(CheckoutModifiers.SkipLock, options))
                opCoOptions |= OpCheckoutOptions.SkipLock;

            if (IsOptionEnabled(CheckoutModifiers.SkipUnderModifiableXlinkCheck, options))
                opCoOptions |= OpCheckoutOptions.SkipUnderModifiableXlinkCheck;

            if (IsOptionEnabled(CheckoutModifiers.IgnoreFailed, options))
                opCoOptions |= OpCheckoutOptions.IgnoreFailed;

            return opCoOptions;
        }

        WkCheckoutResult DoCheckOut(
            WorkspaceInfo wkInfo, string[] paths, SEID author, CheckoutModifiers options)
        {
            IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();

            WkCheckoutResult coResult = RunCheckout(
                wkInfo, paths, GetOpCheckoutOptions(options), opHandler);

            AdjustFilesOnDisk(coResult, options);

            return coResult;
        }

        /// <summary>
        /// Only text and binary file nodes are touched. Under IgnoreFailed a failing node is added
        /// to the result's SkippedErrors and the loop goes on; otherwise the first failure
        /// propagates, with earlier files already changed.
        /// </summary>
        void AdjustFilesOnDisk(WkCheckoutResult coResult, CheckoutModifiers options)
        {
            foreach (WorkspaceTreeNode wkNode in coResult.WkNodes)
            {
                try
                {
                    if (!IsFile(wkNode))
                        continue;

                    BaseServices.SetNonReadOnlyAttributes(wkNode.Name);
                }
                catch (Exception ex)
                {
                    if (!IsOptionEnabled(CheckoutModifiers.IgnoreFailed, options))
                        throw;

                    coResult.SkippedErrors.Add(new ItemError(wkNode.Name, ex));
                }
            }
        }

        bool IsFile(WorkspaceTreeNode wkNode)
        {
            if (wkNode == null || wkNode.RevInfo == null)
                return false;

            return wkNode.RevInfo.Type == EnumRevisionType.enTextFile ||
                   wkNode.RevInfo.Type == EnumRevisionType.enBinaryFile;
        }

        /// <summary>
        /// True only when every bit of option is set in options. With options = SkipLock |
        /// IgnoreFailed, asking for IgnoreFailed gives true and SkipInputChecks gives false; a zero
        /// option always gives true.
        /// </summary>
        static bool IsOptionEnabled(CheckoutModifiers option, CheckoutModifiers options)
        {
            return (options & option) == option;
        }

        static readonly ILog symlinkLog = LogManager.GetLogger("Symlink");
    }
}
