/*
 * Applies a partial-workspace configuration of checked and unchecked paths. Execute validates
 * options and reads +path/-path arguments into ConfiguredPath entries through ReadPaths. It passes
 * them to PartialConfigureCmdImpl, or restores full directories when --restorefulldirs is given.
 * Unless --silent is set, a one-second timer reports progress through Timer_Tick, which reads
 * mPartialConfigureCmdImpl and mWkInfo, so both must be assigned before the timer starts. The
 * finally block stops the timer and unhooks it.
 */
using System;
using System.Collections.Generic;
using System.Timers;

using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.GameUI.Update;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class PartialConfigureCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_CONFIGURE");
        }

        protected override string DoGetUsage()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_CONFIGURE");
        }

        protected override string DoGetHelp()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_HELP_PARTIAL_CONFIGURE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            List<string> acceptedArguments = new List<string>{
                "--silent",
                "--ignorefailed",
                "--ignorecase",
                "--restorefulldirs"
            };

            KnownCommandOptions.MachineReadable.Add(acceptedArguments);

            string message;
            if (!CheckCommandOptions.Check(cla, acceptedArguments, out message))
            {
                cmdNotifier.NotifyError(message);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The workspace comes from GetCurrentWorkspace, not from the path arguments.
            mWkInfo = GetCurrentWorkspace(true);
            mbSilent = cla["--silent"] != null;
            bool bIgnoreFailed = cla["--ignorefailed"] != null;
            bool bIgnoreCase = cla["--ignorecase"] != null;
            bool bRestoreFullDirectories = cla["--restorefulldirs"] != null;

            ReadMachineReadableOptions(cla);

            // The timer exists only when not silent; every later use of mTimer checks mbSilent
            // first.
            if (!mbSilent)
            {
                mTimer = new System.Timers.Timer();
                mTimer.Interval = 1000;
                mTimer.Elapsed += new ElapsedEventHandler(Timer_Tick);
            }

            try
            {
                // Paths are parsed before --restorefulldirs is checked, so that option still needs
                // at least one path argument, and malformed ones throw.
                List<ConfiguredPath> configuredPaths = ReadPaths(cla);
                if (configuredPaths.Count == 0)
                {
                    cmdNotifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                // Restoring full directories ignores the parsed paths and returns without starting
                // the timer.
                if (bRestoreFullDirectories)
                {
                    PartialConfigureCmdImpl.RestoreFullDirectories(mWkInfo);
                    return 0;
                }

                if (!mbSilent)
                {
                    string msg = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.StartWorkspaceConfigurationCheckin);
                    NotifyRawMessage(msg, new object[] { "STAGE", msg });
                }

                mPartialConfigureCmdImpl = new PartialConfigureCmdImpl(cmdNotifier);
                // Started only after mPartialConfigureCmdImpl is assigned, because Timer_Tick
                // reads its Progress.
                if (!mbSilent)
                    mTimer.Start();
                mPartialConfigureCmdImpl.PartialConfigure(
                    mWkInfo, bIgnoreCase, configuredPaths, bIgnoreFailed);
                return 0;
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions thrown while
                // reading paths.
                if (!mbSilent)
                {
                    mTimer.Stop();
                    mTimer.Elapsed -= new ElapsedEventHandler(Timer_Tick);
                }
            }
        }

        internal static List<ConfiguredPath> ReadPaths(
            CommandLineArguments cla)
        {
            List<ConfiguredPath> res = new List<ConfiguredPath>();
            string argument;
            while ((argument = cla.ReadArgument()) != null)
            {
                // "all", in any letter case, discards earlier entries and ignores later arguments,
                // yielding the root twice: once unchecked, once checked.
                if (string.Compare(argument, "all", true) == 0)
                {
                    res.Clear();
                    res.Add(new ConfiguredPath("/", false));
                    res.Add(new ConfiguredPath("/", true));
                    return res;
                }

                // The first character is the sign and the rest is the path: +/src gives (/src,
                // true), -/art gives (/art, false), and src or +src throws the wrong-format error.
                bool bIsChecked = IsChecked(argument[0]);
                string path = argument.Remove(0, 1);

                if (!path.StartsWith("/"))
                {
                    throw new CmClientException("ERROR_PARTIAL_CONFIGURE_WRONG_FORMAT");
                }

                res.Add(new ConfiguredPath(path, bIsChecked));
            }

            return res;
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            UpdateProgress progress = mPartialConfigureCmdImpl.Progress;

            // With no current file, only the stage message is sent; otherwise the file is appended
            // as a CM path, e.g. "msg - /src/a.c".
            string msg = UpdateProgressRender.GetProgressString(progress);

            if (string.IsNullOrEmpty(progress.CurrentFile))
            {
                NotifyRawMessage(msg, new object[] { "STAGE", msg });
                return;
            }

            string path = WorkspacePath.CmPathFromWorkspacePath(
                progress.CurrentFile, mWkInfo.ClientPath);

            NotifyRawMessage(string.Format("{0} - {1}", msg, path),
                new object[] { "STAGE", msg, path });
        }

        /// <summary>
        /// Only + and - are accepted; any other leading character is a format error.
        /// </summary>
        static bool IsChecked(char value)
        {
            if (value == '+')
                return true;

            if (value == '-')
                return false;

            throw new CmClientException("ERROR_PARTIAL_CONFIGURE_WRONG_FORMAT");
        }

        bool mbSilent;
        System.Timers.Timer mTimer;
        WorkspaceInfo mWkInfo;
        PartialConfigureCmdImpl mPartialConfigureCmdImpl;
    }
}
