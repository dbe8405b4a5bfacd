/*
 * Checks out workspace items from the console. Execute validates options, builds the item and
 * result format strings, collects the paths and maps flags onto CheckoutModifiers before calling
 * Checkout. Checkout filters the paths, resolves them to a single workspace and drops cloaked
 * paths. It then performs the checkout and reports each checked-out node and each skipped error.
 * Bad options, missing paths and a CmException return 1, and all other outcomes return 0.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Cm.Commands
{
    class CheckoutCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKOUT"); }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_CHECKOUT"); }
        protected override string DoGetHelp() { return CmHelpLocalization.GetString("CMD_HELP_CHECKOUT"); }
        
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            List<string> options = new List<string>() {
                "--format", "--resultformat", "--coparent",
                "--noinfo", "--silent",
                "--symlink",
                "-R", "-r", "--recursive", "--ignorefailed"
            };

            KnownCommandOptions.MachineReadable.Add(options);

            string error;
            if (!CheckCommandOptions.Check(cla, options, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // The item format comes from --format or a localized default, and the result format
            // from --resultformat or "{0}". These are the patterns PrintCheckouts later fills in.
            string outputFormat = FormatString.GetInfoFormatString(
                cla["--format"], BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CO_INFO_FORMAT), "message");
            string resultFormat = FormatString.GetInfoFormatString(
                cla["--resultformat"], "{0}", "message", "code");

            string[] itemNames = cla.GetPathsFromArguments();

            // A command with no path arguments is rejected with the usage text.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReadMachineReadableOptions(cla);

            // The start banner appears only without --noinfo, without --silent and outside
            // machine-readable mode.
            bool displayStatus = !cla.ContainsOption("--noinfo") && !mbMachineReadable;
            bool silentMode = cla.ContainsOption("--silent");

            CheckoutModifiers modifiers = CheckoutModifiers.None;

            if (cla["--symlink"] != null)
                modifiers |= CheckoutModifiers.ProcessSymlinks;

            if (cla["--ignorefailed"] != null)
                modifiers |= CheckoutModifiers.IgnoreFailed;

            // In silent mode a null item format makes PrintCheckouts print nothing, while errors
            // are still reported.
            if (silentMode)
            {
                outputFormat = null;
            }

            if (!silentMode && displayStatus)
            {
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CO_START));
            }

            int returnCode = Checkout(
                                     notifier,
                                     itemNames,
                                     outputFormat,
                                     resultFormat,
                                     modifiers);

            // Any nonzero code from Checkout is normalized to 1.
            if (returnCode == 0)
                return 0;

            return 1;
        }

        static int Checkout(
            ICmdNotifier notifier,
            string[] itemNames,
            string outputFormat,
            string resultFormat,
            CheckoutModifiers options)
        {
            IBaseCommands mCommands = new BaseCommandsImpl();

            try
            {
                List<ItemError> skippedErrors = new List<ItemError>();

                // Execute never sets SkipCloakedCheck, so cloaked paths are filtered out before
                // every checkout started from this command.
                bool processCloaked = (options & CheckoutModifiers.SkipCloakedCheck) != 0;
                bool ignoreFailedChanges = (options & CheckoutModifiers.IgnoreFailed) != 0;

                List<string> checkouts = CheckoutCmdImpl.CheckInput(
                    itemNames, options, skippedErrors);

                // IntelliCheckout is added after CheckInput, so the input check sees only the
                // modifiers the caller passed.
                options |= CheckoutModifiers.IntelliCheckout;

                WorkspacePathsClassifier.WorkspacePaths checkoutPaths =
                    WorkspacePathsClassifier.GetValidWorkspacePaths(
                        checkouts, skippedErrors, ignoreFailedChanges, "checkout");

                // A null result means no valid workspace paths remained; the collected errors are
                // printed and the command still returns 0.
                if (checkoutPaths == null)
                {
                    PrintErrors(skippedErrors, notifier);
                    return 0;
                }

                if (!processCloaked)
                {
                    checkoutPaths.Paths = CheckoutCmdImpl.SkipCloakedPaths(
                        checkoutPaths.WkInfo, checkoutPaths.Paths);
                }

                WkCheckoutResult checkoutTree = mCommands.CheckOut(
                    checkoutPaths.WkInfo, checkoutPaths.Paths.ToArray(), options);

                PrintCheckouts(checkoutTree.WkNodes, outputFormat, resultFormat, notifier);

                // Errors from the input checks are appended after those returned by the checkout
                // itself, so they are printed last.
                checkoutTree.SkippedErrors.AddRange(skippedErrors);
                PrintErrors(checkoutTree.SkippedErrors, notifier);

                // The trigger exception is thrown after all output. If it is a CmException, the
                // catch below turns it into an error message and a return of 1.
                if (checkoutTree.HasTriggerFailed)
                    throw checkoutTree.AfterTriggerException;

                return 0;
            }
            catch (CmException ex)
            {
                notifier.NotifyError(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each line is the item format applied to the node name, followed by the result format
        /// applied to an empty message and code 0. With the default "{0}" the suffix is empty, so
        /// node src/a.cs prints just the item format filled with "src/a.cs".
        /// </summary>
        static void PrintCheckouts(
            IList<WorkspaceTreeNode> wkNodes,
            string outputFormat,
            string resultFormat,
            ICmdNotifier notifier)
        {
            if (outputFormat == null)
                return;

            foreach (WorkspaceTreeNode node in wkNodes)
            {
                string coInfo = string.Format(outputFormat, node.Name);

                string coResult = string.Format(
                    resultFormat,
                    string.Empty,
                    0);

                string result = coInfo + coResult;

                notifier.NotifyRawMessage(result, node.Name, string.Empty, 0);
            }
        }

        /// <summary>
        /// Each skipped item is reported with its path, its error message and code 1.
        /// </summary>
        static void PrintErrors(List<ItemError> errors, ICmdNotifier notifier)
        {
            foreach (ItemError error in errors)
            {
                notifier.NotifyRawError(
                    error.Error.Message, error.Path, error.Error.Message, 1);
            }
        }
    }
}
