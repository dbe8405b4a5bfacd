/*
 * Imports a fast-import file into a repository and creates the repository when the lookup reports
 * it missing. The command requires a repository spec and an existing file, and rejects
 * --madeupdata combined with --directorydata. It then resolves the spec, creating a VCS repository
 * when the lookup yields nothing. The options are turned into the arguments of
 * FastImportCmdImpl.Run.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.FastImport;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class FastImportCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FASTIMPORT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FASTIMPORT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FASTIMPORT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(
                    cla,
                    new string[] {
                        "--stats",
                        "--import-marks",
                        "--export-marks",
                        "--nodata",
                        "--checktrees",
                        "--madeupdata",
                        "--directorydata",
                        "--ignoremissingchangesets",
                        "--branchseparator",
                        "--mastertomain" },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            FastImportCmdImpl fastImport = new FastImportCmdImpl(notifier);

            // --stats replaces FullImport with PrintStats rather than adding to it, so a stats run
            // uses only the PrintStats option.
            FastImportCmdImpl.Options modifiers = FastImportCmdImpl.Options.FullImport;

            if (cla["--stats"] != null)
            {
                modifiers = FastImportCmdImpl.Options.PrintStats;
            }

            string repSpec = cla.ReadArgument();

            string fileName = cla.ReadArgument();

            // Both positional arguments, the repository spec and then the file name, must be
            // present or the usage text is reported.
            if (repSpec == null || fileName == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The file is checked before any repository lookup or creation, so a wrong path leaves
            // the server untouched.
            if (!System.IO.File.Exists(fileName))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EXC_FILE_DOESNT_EXIST, fileName));
                return 1;
            }

            // These two options exclude each other; giving both ends with the usage text and exit
            // code 1.
            if (cla["--madeupdata"] != null && cla["--directorydata"] != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            SpecGenerator specGen = new SpecGenerator();
            RepositorySpec repSpecStruct = specGen.GenRepositorySpec(false, repSpec, UnityOrgResolver);
            if (repSpecStruct == null)
            {
                specGen.ExceptIncorrectSpec(repSpec);
            }

            RepositoryInfo repository = null;

            // Any exception from the lookup is caught, and repository then stays null.
            // REP_NOT_FOUND produces a "creating repository" message, and any other exception has
            // its message reported as an error. In both cases the code below attempts to create
            // the repository.
            try
            {
                repository = RepositorySpecResolverProvider.Get().GetRepInfo(repSpecStruct);
            }
            catch (System.Exception extException)
            {
                CmException e = extException as CmException;

                if (e != null && e.KeyMessage == "REP_NOT_FOUND")
                {
                    notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MSG_CREATING_REPOSITORY, repSpecStruct.Name));
                }
                else
                {
                    notifier.NotifyError(extException.Message);
                }
            }

            if (repository == null)
            {
                RepositoryCmdImpl repImport = new RepositoryCmdImpl(notifier);
                // The repository is created with RepositoryType.VCS.
                repository = repImport.CreateRepository(repSpecStruct, RepositoryType.VCS);
            }

            string separator = cla["--branchseparator"];

            // Falls back to the same default as FastExportCmd, so files exported with the default
            // separator import with matching branch names.
            if (string.IsNullOrEmpty(separator))
                separator = FastExportCmd.DEFAULT_BRANCH_SEPARATOR;

            // Note the inverted option: the argument after modifiers is true when --nodata is
            // absent. --directorydata is passed as its string value, while the other options
            // become booleans by presence.
            fastImport.Run(repository, fileName,
                separator,
                cla["--import-marks"], cla["--export-marks"],
                modifiers, cla["--nodata"] == null,
                cla["--checktrees"] != null, cla["--madeupdata"] != null,
                cla["--directorydata"], cla["--ignoremissingchangesets"] != null,
                cla["--mastertomain"] != null);

            return 0;
        }
    }
}
