/*
 * Runs input/output benchmarks: network upload and download against a server, a disk test, and
 * system network or disk usage monitoring. Execute checks the options and builds IOStatsParameters
 * from them. It switches on defaults when no test was requested and refuses to run network tests
 * that cannot run. Then it hands everything to IOStatsCmdImpl.PerformTests.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class IOStatsCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_IOSTATS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_IOSTATS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_IOSTATS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] ValidOptions = new[]
            {
                "--serverUploadTest",
                "--serverDownloadTest",
                "--diskTest",
                "--systemNetworkUsage",
                "--systemDiskUsage",
                "--packetDataSize",
                "--netTotalMB",
                "--diskDataSize",
                "--networkIterations",
                "--diskTestPath",
                "--systemDisplayTime",
                "--systemDisplayTimeInterval",
            };

            string errMsg;
            if (!CheckCommandOptions.Check(cla, ValidOptions, out errMsg))
            {
                notifier.NotifyError(errMsg);
                return 1;
            }

            // The optional first argument names the server, and GetServerNameOrDefault supplies a
            // fallback when it is missing; whether that leaves network tests runnable is decided
            // below through CanExecuteNetworkTests.
            string serverName = GetServerNameOrDefault(
                cla.ReadArgument(),
                UnityOrgResolver);

            IOStatsParameters parameters = new IOStatsParameters(serverName);

            if (cla["--serverUploadTest"] != null)
                parameters.PerformNetworkUpload = true;

            if (cla["--serverDownloadTest"] != null)
                parameters.PerformNetworkDownload = true;

            if (cla["--diskTest"] != null)
                parameters.PerformDiskTest = true;

            // The valued options go through setters that receive both the option name and its raw
            // text, so parsing stays inside IOStatsParameters; the plain flags only switch a test
            // on.
            if (cla["--packetDataSize"] != null)
                parameters.SetPacketSize("--packetDataSize", cla["--packetDataSize"]);

            if (cla["--netTotalMB"] != null)
                parameters.SetNetDataSize("--netTotalMB", cla["--netTotalMB"]);

            if (cla["--diskDataSize"] != null)
                parameters.SetDiskDataSize("--diskDataSize", cla["--diskDataSize"]);

            if (cla["--networkIterations"] != null)
                parameters.SetNetworkTestIterations("--networkIterations", 
                    cla["--networkIterations"]);

            if (cla["--diskTestPath"] != null)
                parameters.DiskTestPath = cla["--diskTestPath"];

            if (cla["--systemNetworkUsage"] != null)
                parameters.SystemNetworkUsage = true;

            if (cla["--systemDiskUsage"] != null)
                parameters.SystemDiskUsage = true;

            if (cla["--systemDisplayTime"] != null)
                parameters.SetSystemDisplayTime("--systemDisplayTime", 
                    cla["--systemDisplayTime"]);

            if (cla["--systemDisplayTimeInterval"] != null)
                parameters.SetSystemDisplayTimeInterval("--systemDisplayTimeInterval",
                    cla["--systemDisplayTimeInterval"]);

            // When no test was chosen, the disk test and both network tests run, so a bare
            // invocation also needs a server.
            if (!parameters.HasTestsToExecute())
            {
                parameters.PerformDiskTest = true;
                parameters.PerformNetworkUpload = true;
                parameters.PerformNetworkDownload = true;
            }

            // This check comes after the defaults are applied, so a bare invocation can also end
            // here with exit code 1.
            if (parameters.HasNetworkTestsToExecute() &&
                !parameters.CanExecuteNetworkTests())
            {
                notifier.NotifyError("No repository server was specified.");
                return 1;
            }

            // Results go through the same notifier, and the exit code is 0 once PerformTests
            // returns.
            IOStatsCmdImpl impl = new IOStatsCmdImpl(notifier, parameters);
            impl.PerformTests();
            return 0;
        }
    }
}
