/*
 * Implements the shelve console command as a dispatcher. After validating options, it hands off to
 * the shelveset delete, apply or create command, first copying its own console printer and reader
 * into that command so input and output go through the same console. --delete is tested before
 * --apply, so when both carry a value the shelveset is deleted and --apply is ignored. With
 * neither, a new shelveset is created from the remaining arguments.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShelveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHELVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHELVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHELVE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            // One check covers every branch, so the option list has to hold the options used by
            // both the apply and the create paths.
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string shelvesetId = cla["--delete"];
            if (!string.IsNullOrEmpty(shelvesetId))
            {
                ShelvesetDeleteCmd cmd = new ShelvesetDeleteCmd();
                cmd.CopyConsolePrinter(this);
                cmd.CopyConsoleReader(this);
                return cmd.DeleteShelveset(shelvesetId, UnityOrgResolver);
            }

            shelvesetId = cla["--apply"];
            if (!string.IsNullOrEmpty(shelvesetId))
            {
                ShelvesetApplyCmd cmd = new ShelvesetApplyCmd();
                cmd.CopyConsolePrinter(this);
                cmd.CopyConsoleReader(this);
                return cmd.ApplyShelveset(shelvesetId, cla, UnityOrgResolver);
            }

            ShelvesetCreateCmd createCmd = new ShelvesetCreateCmd();
            createCmd.CopyConsolePrinter(this);
            createCmd.CopyConsoleReader(this);
            return createCmd.CreateShelveset(cla);
        }

        /// <summary>
        /// Lists the plain options plus the merge encoding, merge comparison and
        /// apply-local-changes option groups, which the apply and create commands read from these
        /// same arguments.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> resultOptions = new List<string> {
                "--delete",
                "--apply",
                "--preview",
                "--dontcheckout",
                "--summaryformat",
            };

            KnownCommandOptions.MergeEncoding.Add(resultOptions);
            KnownCommandOptions.MergeComparison.Add(resultOptions);
            KnownCommandOptions.ApplyLocalChanges.Add(resultOptions);

            return resultOptions;
        }
    }
}
