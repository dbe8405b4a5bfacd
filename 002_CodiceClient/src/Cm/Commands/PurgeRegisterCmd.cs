/*
 * Registers a purge request for a repository and prints the id the server assigns to it.
 * Positional arguments are read in pairs of file extension and cutoff date. Each pair becomes a
 * PurgeFileTypeRequest with its date in UTC, and all pairs are checked together before the
 * repository is resolved. The repository comes from --repository when given, otherwise from the
 * current workspace. DoExecute sends every request to the repository's server in a single
 * RegisterPurgeRequest call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class PurgeRegisterCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE_REGISTER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE_REGISTER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE_REGISTER");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            Arguments arguments;
            string errorMessage;
            if (!TryValidateArguments(cla, UnityOrgResolver, out arguments, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                return 1;
            }

            return DoExecute(arguments, cmdNotifier);
        }

        static int DoExecute(Arguments arguments, ICmdNotifier notifier)
        {
            IItemHandler ih = CmConnection.Get().GetItemHandler(arguments.RepInfo.Server);

            // The printed id is what the show, execute and unregister sub-commands take as their
            // argument.
            Guid id = ih.RegisterPurgeRequest(arguments.RepInfo.Id, arguments.PurgeRequests);
            notifier.NotifyMessage(id.ToString());

            return 0;
        }

        static RepositoryInfo GetRepositoryInfoFromSpec(string repository, IUnityOrgResolver unityOrgResolver)
        {
            // A null or empty spec returns null, which the caller reports as a usage error.
            if (string.IsNullOrEmpty(repository))
                return null;

            SpecGenerator specGenerator = new SpecGenerator();
            RepositorySpec repSpec = specGenerator.GenRepositorySpec(false, repository, unityOrgResolver);

            SpecResolver specResolver = new SpecResolver();
            return specResolver.GetRepInfo(repSpec);
        }

        static bool TryReadRequestFromArguments(CommandLineArguments cla, out PurgeFileTypeRequest request)
        {
            // Each call consumes two arguments. With an odd count, the last call reads a null
            // date, DateTime.TryParse fails, and the pair is rejected.
            string fileType = cla.ReadArgument();
            string beforeDateUtc = cla.ReadArgument();

            if (string.IsNullOrEmpty(fileType)
                || !DateTime.TryParse(beforeDateUtc, out DateTime date))
            {
                // The out parameter must be assigned even on failure, so an empty request is
                // returned and the caller discards it.
                request = new PurgeFileTypeRequest();
                return false;
            }

            // DateTime.TryParse uses the current culture and usually yields an unspecified kind,
            // which ToUniversalTime treats as local time before converting.
            request = new PurgeFileTypeRequest(fileType, date.ToUniversalTime());
            return true;
        }

        static bool TryValidateRequests(List<PurgeFileTypeRequest> requests, out string errorMessage)
        {
            foreach (PurgeFileTypeRequest request in requests)
            {
                // Extensions must include the leading dot, so ".psd" passes and "psd" fails. The
                // first invalid request ends the check.
                if (!request.Extension.StartsWith("."))
                {
                    errorMessage = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PurgeExtensionNotValid, request.Extension);
                    return false;
                }

                // Cutoff dates later than the current UTC time are rejected. The message shows the
                // date converted back to local time.
                if (request.BeforeDateUtc > DateTime.UtcNow)
                {
                    errorMessage = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PurgeDateIsTooRecent,
                            request.BeforeDateUtc.ToLocalTime(), request.Extension);
                    return false;
                }
            }

            errorMessage = null;
            return true;
        }

        bool TryValidateArguments(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver, out Arguments validatedArguments, out string errorMessage)
        {
            validatedArguments = null;
            var optionsToCheck = new List<string>()
            {
                "--repository"
            };

            if (!CheckCommandOptions.Check(
                cla, optionsToCheck, out errorMessage))
            {
                return false;
            }

            List<PurgeFileTypeRequest> purgeRequests = new List<PurgeFileTypeRequest>();
            // Each pass consumes one extension and date pair until no positional argument remains.
            while (cla.PeekArgument() != null)
            {
                if (!TryReadRequestFromArguments(cla, out PurgeFileTypeRequest request))
                {
                    errorMessage = DoGetUsage();
                    return false;
                }
                purgeRequests.Add(request);
            }

            // At least one pair is required.
            if (purgeRequests.Count == 0)
            {
                errorMessage = DoGetUsage();
                return false;
            }

            // Requests are validated before the repository is looked up, so a bad extension or
            // date is reported even when the repository is also wrong.
            if (!TryValidateRequests(purgeRequests, out errorMessage))
                return false;

            string repository = null;
            RepositoryInfo repInfo = null;
            if (cla.TryGetOption("--repository", out repository))
            {
                repInfo = GetRepositoryInfoFromSpec(
                    repository, unityOrgResolver);

                // A repository given explicitly that cannot be resolved is a usage error and does
                // not fall back to the workspace.
                if (repInfo == null)
                {
                    errorMessage = DoGetUsage();
                    return false;
                }
            }

            // Without --repository, the workspace's repository is used, and having no workspace is
            // an error.
            if (repInfo == null)
            {
                repInfo = GetCurrentRepository();

                if (repInfo == null)
                {
                    errorMessage = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.NoRepNameNoWorkspace);
                    return false;
                }
            }

            validatedArguments = new Arguments()
            {
                RepInfo = repInfo,
                PurgeRequests = purgeRequests
            };

            return true;
        }

        class Arguments
        {
            internal RepositoryInfo RepInfo;
            internal List<PurgeFileTypeRequest> PurgeRequests;
        }
    }
}
