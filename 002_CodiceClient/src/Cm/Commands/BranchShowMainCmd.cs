/*
 * Prints the main branch of a repository through the query formatter. The repository is the
 * current one, or the spec given as the first argument. The optional --format, --dateformat and
 * --encoding options shape the output. The formatter must be called in order: prefix, then the
 * query result, then the suffix and dump.
 */
using System.Text;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.EventTracking;
using Codice.Client.BaseCommands;
using System.Collections.Generic;
using Codice.Client.Common.Threading;

namespace Codice.Client.Cm.Commands
{
    class BranchShowMainCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_SHOWMAIN");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_SHOWMAIN");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_SHOWMAIN");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionNames = new string[] {
                "--format",
                "--dateformat",
                "--encoding"
            };

            string good;
            if (!CheckCommandOptions.Check(cla, optionNames, out good))
            {
                notifier.NotifyError(good);
                // Unlike most commands, a bad option prints only the checker's message, without
                // the usage text.
                return 1;
            }

            string sQueryFormat = cla["--format"];
            string sDateFormat = cla["--dateformat"];
            string sEncoding = cla["--encoding"];

            string sDstRepos = cla.ReadArgument();

            RepositorySpec repSpec = string.IsNullOrEmpty(sDstRepos) ?
                GetCurrentRepositositorySpec() :
                GetDestinationRepositorySpec(sDstRepos, UnityOrgResolver);

            // A repository that cannot be resolved ends the command with exit code 1 and prints
            // nothing more here.
            if (repSpec == null)
                return 1;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            // The main branch is fetched from the server that hosts the repository, keyed by the
            // repository id.
            BranchInfo brToPrint = CmConnection.Get().GetBranchHandler(repInfo.Server).GetMainBranch(repInfo.Id);

            Encoding serializationEncoding = XmlOutputSerializer.GetEncoding(sEncoding);

            QueryFormatter brf = new QueryFormatter(
                notifier, EnumQueryObjectType.Branch, string.Empty,
                sQueryFormat, sDateFormat, null, serializationEncoding);

            brf.PrintPreffix();
            // PrintQueryResult takes a list, so the single main branch is wrapped in a one-element
            // list.
            List<BranchInfo> lstBranches = new List<BranchInfo>();
            lstBranches.Add(brToPrint);
            brf.PrintQueryResult(repInfo, null, lstBranches);
            brf.PrintSuffixAndDump();

            return 0;
        }

        /// <summary>
        /// Returns null when there is no current repository, which makes Execute exit with code 1.
        /// </summary>
        RepositorySpec GetCurrentRepositositorySpec()
        {
            RepositoryInfo currRep = GetCurrentRepository();

            if (currRep == null)
                return null;

            return currRep.GetRepSpec();
        }

        /// <summary>
        /// When the spec cannot be parsed, ExceptIncorrectSpec is given the text. Null comes back
        /// only if that call returns.
        /// </summary>
        static RepositorySpec GetDestinationRepositorySpec(string dstrepos, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator generator = new SpecGenerator();
            RepositorySpec res = generator.GenRepositorySpec(false, dstrepos, unityOrgResolver);

            if (res != null)
                return res;

            generator.ExceptIncorrectSpec(dstrepos);

            return null;
        }
    }
}
