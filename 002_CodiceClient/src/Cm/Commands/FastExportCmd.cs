/*
 * Exports a repository to a fast-export file. After the options are checked, the first positional
 * argument is resolved into a RepositoryInfo. That value builds a FastExportCmdImpl, which also
 * takes whether --nodata was given. Without --diff, the exporter's Run writes the export to the
 * named file, or to the default file name, using the chosen branch separator and the --from/--to
 * range. With --diff, the option's value is split into four tokens and passed to the exporter's
 * Diff instead.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.FastExport;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class FastExportCmd : BaseConsoleCmd
    {
        /// <summary>
        /// Also used by FastImportCmd as its default, so export and import share the same separator
        /// when neither run sets --branchseparator.
        /// </summary>
        internal const string DEFAULT_BRANCH_SEPARATOR = "-";

        const string DEFAULT_EXPORT_FILE_NAME = "fast-export.dat";

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FASTEXPORT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FASTEXPORT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FASTEXPORT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(
                    cla,
                    new string[] {
                        "--check",
                        "--nodata",
                        "--diff",
                        "--simple",
                        "--from",
                        "--to",
                        "--branch",
                        "--export-marks",
                        "--import-marks",
                        "--branchseparator" },
                    out string errorMessage))
            {
                // On an option error, both the specific message and the full usage text are
                // reported.
                notifier.NotifyError(errorMessage);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string repostring = cla.ReadArgument();

            SpecGenerator specGen = new SpecGenerator();
            // Spec generation returns null for a string it cannot parse; that raw string is then
            // handed to ExceptIncorrectSpec.
            RepositorySpec repSpec = specGen.GenRepositorySpec(false, repostring, UnityOrgResolver);

            if (repSpec == null)
            {
                specGen.ExceptIncorrectSpec(repostring);
            }

            RepositoryInfo repInfo = new SpecResolver().GetRepInfo(repSpec);

            FastExportCmdImpl fastExporter = new FastExportCmdImpl(
                this, repInfo, cla["--nodata"] != null);

            List<string> branchList = new List<string>();

            // The output file is an optional second positional argument; a missing or empty value
            // falls back to fast-export.dat.
            string fileName = cla.ReadArgument();

            if (string.IsNullOrEmpty(fileName))
                fileName = DEFAULT_EXPORT_FILE_NAME;

            // An empty --branchseparator value is treated as absent and replaced by "-".
            string separator = cla["--branchseparator"];

            if (string.IsNullOrEmpty(separator))
                separator = DEFAULT_BRANCH_SEPARATOR;

            // Boolean options are read by presence alone: --check and --simple become true
            // whenever they appear, whatever value they carry.
            if (cla["--diff"] == null)
            {
                fastExporter.Run(fileName, separator, cla["--import-marks"], cla["--export-marks"],
                    branchList,
                    cla["--check"] != null, cla["--simple"] != null,
                    new FastExportCmdImpl.FastExportRange(cla["--from"], cla["--to"]));

                return 0;
            }

            string diffargs = cla["--diff"];
            // The --diff value is split on single spaces, and four tokens are used. The first and
            // third are parsed as long, and the second and fourth are passed as strings; for
            // example "5 x 7 y" calls Diff(5, "x", 7, "y").
            string[] args = diffargs.Split(' ');
            fastExporter.Diff(
                long.Parse(args[0]), args[1], long.Parse(args[2]), args[3]);
            return 0;
        }
    }
}
