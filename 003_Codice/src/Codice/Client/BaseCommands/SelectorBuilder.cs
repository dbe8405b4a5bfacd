/*
 * Produces and reads the text of workspace selectors. The GetSelectorFrom methods fill fixed
 * templates of a repository line, a root path line and one rule such as branch, smartbranch,
 * label, changeset or shelve, stripping a leading "br:" or "lb:" where they take one;
 * GetSelectorFromSwitchEntry picks among them by entry type. GetDefaultOrFirstSelector and
 * GetSampleSelector ask the server for a repository and its main branch to fill the sample
 * template. GetRepositoryBranchLabelAndChangesetFromSelector goes the other way, pulling names out
 * of a parsed WorkspaceSelector and putting placeholders where values are several or missing.
 */
using System.Collections;
using System.IO;
using System.Text;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Responsible for build selector syntax.
    /// </summary>
    public static class SelectorBuilder
    {
        /// <summary>
        /// Unlike the other templates, this one uses CRLF breaks and the "repository", "br" and
        /// "co" keywords; {2} fills both the branch and checkout rules.
        /// </summary>
        const string SAMPLE_SELECTOR =
            "repository \"{0}@{1}\"\r\n" +
            "  path \"/\"\r\n" +
            "    br \"{2}\"\r\n" +
            "    co \"{2}\"\r\n";

        /// <summary>
        /// Returns an empty string when there is no default server or it lists no repositories.
        /// </summary>
        public static string GetDefaultOrFirstSelector()
        {
            string serverToShow = ClientConfig.Get().GetDefaultServer();

            if (string.IsNullOrEmpty(serverToShow))
                return string.Empty;

            IList repListResult = CmConnection.Get().GetRepositoryHandler(serverToShow).GetRepositoryList(RepositoryType.VCS);

            if (repListResult.Count == 0)
                return string.Empty;

            RepositoryInfo currentRepInfo = null;

            foreach (RepositoryInfo rep in repListResult)
            {
                // A repository named "default" is preferred; otherwise the first listed is used.
                if (rep.Name == "default")
                {
                    currentRepInfo = rep; break;
                }
            }

            if (currentRepInfo == null)
                currentRepInfo = repListResult[0] as RepositoryInfo;

            return GetSampleSelector(currentRepInfo.Name, currentRepInfo.Server,
                GetMainBranch(currentRepInfo));
        }

        static string GetMainBranch(RepositoryInfo repInfo)
        {
            // With no main branch the name stays empty, which GetSampleSelector turns into "/".
            BranchInfo mainBranch = CmConnection.Get().GetBranchHandler(repInfo.Server).GetMainBranch(repInfo.Id);

            string mainBranchName = string.Empty;

            if (mainBranch != null)
                mainBranchName = mainBranch.Name;

            return mainBranchName;
        }

        public static string GetSampleSelector(string repository, IUnityOrgResolver unityOrgResolver)
        {
            // An empty repository gives null here, whereas GetDefaultOrFirstSelector returns an
            // empty string.
            if (string.IsNullOrEmpty(repository))
                return null;

            RepositoryInfo repInfo = GetRepositoryInfo.WithUnityOrgResolver(repository, unityOrgResolver);

            return GetSampleSelector(repInfo.Name, repInfo.Server, GetMainBranch(repInfo));
        }

        public static string GetSampleSelector(
            string repositoryName, string serverName, string branchName)
        {
            // A leading slash is added when missing: "main" becomes "/main" and an empty name
            // becomes "/".
            if (!branchName.StartsWith("/"))
                branchName = "/" + branchName;

            return string.Format(SAMPLE_SELECTOR, repositoryName, serverName, branchName);
        }

        public static string GetSelectorFromFile(string filename)
        {
            // Reads the whole file with the platform's default encoding; the reader is closed in
            // finally even if reading throws.
            TextReader tr = new StreamReader(filename, Encoding.Default);

            try
            {
                return tr.ReadToEnd();
            }
            finally
            {
                tr.Close();
            }
        }

        /// <summary>
        /// Only the ref values the selector defines are overwritten; the rest keep what the caller
        /// passed, and a null selector changes none of them.
        /// </summary>
        public static void GetRepositoryBranchLabelAndChangesetFromSelector(
            WorkspaceSelector selector,
            ref string selectedBranch, ref string selectedLabel, ref string selectedChangeset,
            ref string selectedRepository, ref string selectedShelve, bool bMachineReadable)
        {
            if (selector == null)
                return;

            // With several repository rules, branch, label and repository become the "multiple"
            // placeholder, and changeset and shelve keep the caller's values.
            if (selector.Selectors.Length > 1) // multiselector

            {
                selectedBranch = GetMultipleStringLiteral(bMachineReadable);
                selectedLabel = GetMultipleStringLiteral(bMachineReadable);
                selectedRepository = GetMultipleStringLiteral(bMachineReadable);
            }
            else
            {
                // This repository name is overwritten again below when the rule holds several
                // items.
                if (selector.Selectors[0].name != null)
                {
                    selectedRepository = string.Format("{0}", selector.Selectors[0].name);
                }

                RepositorySelector repSelector = selector.Selectors[0];

                // Several items under the one repository are reported with the same placeholders
                // as several repositories.
                if (repSelector.items.Length > 1) // multibranch/multitag

                {
                    selectedBranch = GetMultipleStringLiteral(bMachineReadable);
                    selectedLabel = GetMultipleStringLiteral(bMachineReadable);
                    selectedRepository = GetMultipleStringLiteral(bMachineReadable);
                }
                else
                {
                    // Only one of them set

                    ItemSelector item = repSelector.items[0];

                    // No branch rule gives the localized "none" text, or an empty string in
                    // machine-readable form.
                    if (item.branch == null)
                    {
                        selectedBranch = GetNoneStringLiteral(bMachineReadable);
                    }
                    else
                    {
                        selectedBranch = item.branch.name;

                        if (item.checkout != null)
                        {
                            // A checkout rule naming a different branch than the branch rule makes
                            // the branch ambiguous, so the placeholder is used.
                            if (!item.branch.name.Equals(item.checkout.name))
                            {
                                selectedBranch = GetMultipleStringLiteral(bMachineReadable);
                            }
                        }
                    }

                    if (item.label != null)
                    {
                        selectedLabel = item.label.name;
                    }

                    // A changeset is only read as part of a branch rule.
                    if (item.branch != null && item.branch.changeset != null)
                    {
                        selectedChangeset = item.branch.changeset;
                    }

                    if (item.shelve != null)
                        selectedShelve = item.shelve.name;
                }
            }
        }

        /// <summary>
        /// Machine-readable output uses the fixed marker ":M:" in place of the localized word.
        /// </summary>
        static string GetMultipleStringLiteral(bool machinereadable)
        {
            if (machinereadable)
                return ":M:";

            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.Multiple);
        }

        static string GetNoneStringLiteral(bool machinereadable)
        {
            if (machinereadable)
                return string.Empty;

            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.FemaleNone);
        }

        public static string GetSelectorFromSmartBranch(RepositoryInfo repInfo, string brName)
        {
            return GetSelectorFromSmartBranch(repInfo.GetRepSpec(), brName);
        }

        public static string GetSelectorFromSmartBranch(RepositorySpec repSpec, string brName)
        {
            return GetSelectorFromSmartBranch(repSpec.Name, repSpec.Server,brName);
        }

        public static string GetSelectorFromSmartBranch(string repName, string server, string brName)
        {
            // A branch spec such as "br:/main/task" is reduced to "/main/task"; names without the
            // prefix pass through unchanged.
            if (brName.StartsWith("br:"))
            {
                brName = brName.Substring(3);
            }

            // Lines are joined with "\n" and the text has no trailing newline.
            string str = string.Format(
            "rep \"{0}@{1}\"\n" +
            "  path \"/\"\n" +
            "    smartbranch \"{2}\"",
            repName,
            server,
            brName);

            return str;
        }

        public static string GetSelectorFromLabel(RepositoryInfo repInfo, string lbName)
        {
            if (lbName.StartsWith("lb:"))
            {
                lbName = lbName.Substring(3);
            }

            string str = string.Format(
            "rep \"{0}@{1}\"\n" +
            "  path \"/\"\n" +
            "    label \"{2}\"",
            repInfo.Name,
            repInfo.Server,
            lbName);

            return str;
        }

        public static string GetSelectorFromBranchAndChangeset(RepositoryInfo repInfo, string brName, string csNumber)
        {
            if (brName.StartsWith("br:"))
            {
                brName = brName.Substring(3);
            }

            // For branch "br:/main" and changeset "12" the last line reads: smartbranch "/main"
            // changeset "12".
            string str = string.Format(
            "rep \"{0}@{1}\"\n" +
            "  path \"/\"\n" +
            "    smartbranch \"{2}\" changeset \"{3}\"",
            repInfo.Name,
            repInfo.Server,
            brName,
            csNumber);

            return str;
        }

        public static string GetSelectorFromShelve(RepositoryInfo repInfo, string shelve)
        {
            // The shelve name is inserted as given, without stripping any prefix.
            string str = string.Format(
                "rep \"{0}@{1}\"\n" +
                "  path \"/\"\n" +
                "    shelve \"{2}\"",
                repInfo.Name,
                repInfo.Server,
                shelve);

            return str;
        }

        /// <summary>
        /// With a branch, builds matching branch and checkout rules, optionally pinned by a
        /// repeated label; without one, emits only a label rule, or an empty rule line when neither
        /// is given.
        /// </summary>
        public static string GetSelectorStrFromBranchAndLabel(
            RepositoryInfo repInfo, string brName, string label)
        {
            string labelString = "";
            string strOut = "";

            bool bBranch = (brName != null && brName!= "");
            bool bLabel = (label != null && label!="");

            if (bBranch)
            {
                if (brName.StartsWith("br:"))
                {
                    brName = brName.Substring(3);
                }

                if (bLabel)
                {
                    string[] brSplitted = brName.Split('/');

                    // One label entry is written per path level below the root: "/main/task"
                    // splits into "", "main", "task", giving 1, so label L becomes "L;LAST";
                    // "/main/a/b" gives 2 and "L;L;LAST"; "/main" gives 0 and no label clause.
                    int iNumElements = brSplitted.Length - 2;

                    for (int iEle = 0; iEle < iNumElements; iEle++)
                    {
                        // the last element must NOT be appended with a ;

                        if (iEle+1 < iNumElements)
                            labelString = labelString + label + ";";
                        else
                            labelString += label;
                    }

                    if (iNumElements > 0)
                        labelString += ";LAST";

                    // Left empty when no entries were written, so the branch line then ends with a
                    // bare space.
                    if (labelString != string.Empty)
                        labelString = string.Format("label \"{0}\"",  
                                        labelString);
                }

                strOut = string.Format(
                "rep \"{0}@{1}\"\n" +
                    "  path \"/\"\n" +
                    "    branch \"{2}\" {3}\n" +
                    "    checkout \"{2}\"",
                repInfo.Name,
                repInfo.Server,
                brName,
                labelString);
            }
            else
            {
                if (bLabel)
                {
                    labelString = string.Format(
                        "label \"{0}\"", label);
                }

                strOut = string.Format(
                "rep \"{0}@{1}\"\n" +
                    "  path \"/\"\n" +
                    "    {2}",
                repInfo.Name,
                repInfo.Server,
                labelString);
            }

            return strOut;
        }

        public static string GetSelectorFromSwitchEntry(SwitchToSelectorEntry entry)
        {
            // An entry of an unknown type gives an empty string.
            if (entry is SwitchToBranchSelectorEntry)
            {
                SwitchToBranchSelectorEntry e = (SwitchToBranchSelectorEntry)entry;

                return GetSelectorFromSmartBranch(e.repInfo, e.branch);
            }
            else if (entry is SwitchToLabelSelectorEntry)
            {
                SwitchToLabelSelectorEntry e = (SwitchToLabelSelectorEntry)entry;

                return GetSelectorFromLabel(e.repInfo, e.label);
            }
            else if (entry is SwitchToChangesetSelectorEntry)
            {
                SwitchToChangesetSelectorEntry e = (SwitchToChangesetSelectorEntry)entry;

                // A changeset switch is expressed as a smartbranch rule plus the changeset number.
                return GetSelectorFromBranchAndChangeset(e.repInfo, e.branch, e.changeset);
            }
            else if (entry is SwitchToShelveSelectorEntry)
            {
                SwitchToShelveSelectorEntry e = (SwitchToShelveSelectorEntry)entry;

                return GetSelectorFromShelve(e.repInfo, e.Shelve);
            }

            return string.Empty;
        }
    }
}
