/*
 * Prints per-line annotations for one file. After option parsing it either annotates locally
 * through the file's workspace or, with --repository, computes the annotation on the server, and
 * then formats each line. SolveAnnotateSpec fills the revision and repository specs that both
 * paths use. The repository info resolved from that spec drives the branch-name and owner lookups
 * while printing. Output uses either a --format template whose named placeholders are mapped to
 * positional ones, or a default three-column layout with widths measured from the data, and an
 * empty result prints nothing and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class AnnotateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ANNOTATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ANNOTATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ANNOTATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            List<string> category_options = new List<string>() {
                "--format", "--stats", "--ignore", "--comparisonmethod",
                "--encoding", "--repository", "--dateformat" };

            string err;

            if (!CheckCommandOptions.Check(cla, category_options, out err))
            {
                notifier.NotifyError(err);
                return 1;
            }

            string sFilePath = cla.ReadArgument();

            if (string.IsNullOrEmpty(sFilePath))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            AnnotateCmdImpl annotateCmd = new AnnotateCmdImpl(notifier);

            AnnotateOptions options = new AnnotateOptions(cla);

            RepositorySpec repSpec = null;
            RevisionInfo spec = null;
            // The file path serves both as the spec to solve and as the path; spec and repSpec
            // come back as out values used by either annotate call.
            AnnotateCmdImpl.SolveAnnotateSpec(
                sFilePath, sFilePath, UnityOrgResolver, out spec, out repSpec);

            List<AnnotateInfo> linesInfo;

            // Remote annotation runs with a null workspace against the --repository spec, while
            // local annotation needs the file's workspace.
            if (options.IsRemoteAnnotation)
            {
                linesInfo = annotateCmd.AnnotateOnServer(
                    /*wkInfo*/null, options.RemoteRepSpec, repSpec, spec, sFilePath,
                    options.EnableStats, options.IgnoreMethod, options.EncodingMethod,
                    UnityOrgResolver);
            }
            else
            {
                linesInfo = annotateCmd.Annotate(
                    GetWorkspaceFromPath(sFilePath, false), repSpec, spec, sFilePath,
                    options.EnableStats, options.IgnoreMethod, options.EncodingMethod);
            }

            if (linesInfo == null || linesInfo.Count == 0)
            {
                return 0;
            }

            string format = cla["--format"];
            string dateFormat = cla["--dateformat"];

            // Resolved only after a non-empty result; a null repository info ends the command with
            // ITEM_ISNOT_IN_WK instead of printing.
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            if (repInfo == null)
            {
                throw new CmException("ITEM_ISNOT_IN_WK", sFilePath);
            }

            PrintResults(notifier, linesInfo, format, dateFormat, repInfo);
            return 0;
        }

        void PrintResults(
            ICmdNotifier notifier, IList linesInfo, string format, string dateFormat, RepositoryInfo repInfo)
        {
            BranchNameResolver bnResolver = new BranchNameResolver(repInfo);

            bool autoMakeFormat = true;

            // Maps named placeholders to the indexes used by the final string.Format, e.g.
            // "{owner}{tab}{line}" becomes "{0}\t{6}". Only the opening "{name" is replaced, so a
            // suffix such as "{owner,-10}" survives as "{0,-10}".
            if (!string.IsNullOrEmpty(format))
            {
                format = format.Replace("{tab}", "\t").Replace("{owner", "{0");
                format = format.Replace("{rev", "{1").Replace("{content", "{2");
                format = format.Replace("{date", GetDateFormatParam(dateFormat));
                format = format.Replace("{comment", "{4").Replace("{changeset", "{5");
                format = format.Replace("{line", "{6").Replace("{id", "{7");
                format = format.Replace("{parentid", "{8").Replace("{rep", "{9");
                format = format.Replace("{branch", "{10").Replace("{ismergerev", "{11");
                autoMakeFormat = false;
            }
            else
            {
                // A default template with doubled braces. After the loop it is formatted with the
                // widest owner and revision spec, e.g. widths 6 and 9 give "{0,-6} {1,-9} {2}",
                // which left-aligns the first two columns.
                format = "{{0,-{0}}} {{1,-{1}}} {{2}}";
            }

            int maxOwnerLen = 0;
            int maxRevSpecLen = 0;

            List<ResultInfo> resultList = new List<ResultInfo>(linesInfo.Count);

            int lineCount = 1;

            CacheOwnerNames(repInfo.Server, linesInfo);

            // Lines whose Rev is null keep the empty defaults of ResultInfo, skip the width
            // measurement and leave lineCount unchanged, so line numbers count only lines with
            // revision data.
            foreach (Codice.Client.Commands.AnnotateInfo anInfo in linesInfo)
            {
                ResultInfo resultInfo = new ResultInfo();

                if (anInfo.Rev != null)
                {
                    resultInfo.Owner = UserInfo.Get().GetNameFromSeidOnServer(
                        repInfo.Server, anInfo.Rev.Owner);

                    resultInfo.Branch = anInfo.Rev.BranchId == -1
                        ? string.Empty
                        : bnResolver.GetBranchName(anInfo.Rev.BranchId);

                    // Example: branch "/main" and changeset 42 give "/main#42", and changeset -1
                    // shows as "local".
                    resultInfo.RevSpec = anInfo.Rev.Changeset == -1L ? "local" :
                        string.Format("{0}#{1}", resultInfo.Branch, anInfo.Rev.Changeset);

                    resultInfo.Date = anInfo.Rev.LocalTimeStamp;
                    resultInfo.Comment = anInfo.Rev.Comment;
                    // A checked-out revision reports its changeset as "-1" whatever number it
                    // stores.
                    resultInfo.Changeset = anInfo.Rev.CheckedOut ? "-1" : anInfo.Rev.Changeset.ToString();
                    resultInfo.LineNumber = (lineCount++).ToString();
                    resultInfo.Id = anInfo.Rev.Id;
                    resultInfo.ParentId = anInfo.Rev.ParentId;
                    resultInfo.RepSpec = repInfo.GetRepSpec();
                    resultInfo.IsMergeRev = anInfo.IsMergeDstRev ?
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.IsMergeRevYes) :
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.IsMergeRevNo);

                    if (autoMakeFormat)
                    {
                        maxOwnerLen = Math.Max(maxOwnerLen, resultInfo.Owner.Length);
                        maxRevSpecLen = Math.Max(maxRevSpecLen, resultInfo.RevSpec.Length);
                    }
                }

                // Trailing CR and LF are cut so the printed content does not end in an extra line
                // break.
                resultInfo.Content = anInfo.Content.TrimEnd(new char[] { '\r', '\n' });

                resultList.Add(resultInfo);
            }

            if (autoMakeFormat)
                format = string.Format(format, maxOwnerLen, maxRevSpecLen);

            foreach (ResultInfo anResult in resultList)
            {
                // Argument order must match the indexes from the placeholder mapping: 0 owner, 1
                // revision spec, 2 content, 3 date, 4 comment, 5 changeset, 6 line, 7 id, 8 parent
                // id, 9 repository, 10 branch, 11 merge flag.
                notifier.NotifyMessage(string.Format(format,
                    anResult.Owner, anResult.RevSpec, anResult.Content, anResult.Date,
                    anResult.Comment, anResult.Changeset, anResult.LineNumber, anResult.Id,
                    anResult.ParentId,
                    anResult.RepSpec == null ? string.Empty : anResult.RepSpec.ToDisplayString(),
                    anResult.Branch, anResult.IsMergeRev));
            }
        }

        /// <summary>
        /// Picks --dateformat first, then the client config's output date format, else plain "{3".
        /// For example, "yyyy-MM-dd" gives "{3:yyyy-MM-dd", which the closing brace of "{date}"
        /// completes.
        /// </summary>
        string GetDateFormatParam(string dateFormat)
        {
            string CmDateFormat = "{3";

            if (string.IsNullOrEmpty(dateFormat))
                dateFormat = ClientConfig.Get().GetClientConfigData().OutputDateFormat;

            if (string.IsNullOrEmpty(dateFormat))
                return CmDateFormat;

            return string.Format("{0}:{1}", CmDateFormat, dateFormat);
        }

        /// <summary>
        /// Hands the owner SEIDs of all annotated lines to UserInfo in one call before PrintResults
        /// asks for each name separately.
        /// </summary>
        static void CacheOwnerNames(string server, IList linesInfo)
        {
            List<SEID> owners = new List<SEID>();
            foreach (Codice.Client.Commands.AnnotateInfo anInfo in linesInfo)
            {
                if (anInfo.Rev != null)
                    owners.Add(anInfo.Rev.Owner);
            }

            UserInfo.Get().CacheNamesFromSeidsOnServer(server, owners);
        }

        class AnnotateOptions
        {
            internal string IgnoreMethod;
            internal string EncodingMethod;
            internal bool EnableStats;
            internal string RemoteRepSpec;
            internal bool IsRemoteAnnotation;

            internal AnnotateOptions(CommandLineArguments cla)
            {
                // --comparisonmethod takes precedence, and --ignore is read only when it is
                // absent.
                IgnoreMethod = cla["--comparisonmethod"];

                if (IgnoreMethod == null)
                    IgnoreMethod = cla["--ignore"];

                EncodingMethod = cla["--encoding"];
                EnableStats = cla["--stats"] != null;
                RemoteRepSpec = cla["--repository"];
                // The presence of --repository alone selects server-side annotation.
                IsRemoteAnnotation = cla["--repository"] != null;
            }
        }

        /// <summary>
        /// Holds one printable line; the defaults fill the fields of lines that have no revision
        /// data.
        /// </summary>
        class ResultInfo
        {
            internal string Owner = string.Empty;
            internal string RevSpec = string.Empty;
            internal string Content = string.Empty;
            internal DateTime Date = DateTime.MinValue;
            internal string Comment = string.Empty;
            internal string Changeset = string.Empty;
            internal string Branch = string.Empty;
            internal string LineNumber = string.Empty;
            internal long Id = -1;
            internal long ParentId = -1;
            internal RepositorySpec RepSpec = null;
            internal string IsMergeRev = string.Empty;
        }
    }
}
