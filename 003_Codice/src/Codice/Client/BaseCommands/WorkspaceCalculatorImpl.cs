/*
 * WorkingModeCode maps the two-letter working mode codes to localized names and spec prefixes,
 * giving null for any other code. WorkspaceConfigurationCalculator reads the repository, branch,
 * label, changeset and shelve of a workspace selector into fields, then reports which of them
 * defines the working mode. Calculate or CalculateFromSelector has to run before the getters, or
 * they return null.
 */
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class WorkingModeCode
    {
        internal const string LABEL = "LB";
        internal const string BRANCH = "BR";
        internal const string CHANGESET = "CS";

        public const string SHELVE = "SH";

        public static string GetWorkingModeString(string workingModeCode)
        {
            switch (workingModeCode)
            {
                case BRANCH:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Branch);

                case LABEL:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Label);

                case CHANGESET:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Changeset);

                case SHELVE:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Shelve);

                // Unknown codes, null included, fall through to here, so the result can be null.
                default: return null;
            }
        }

        public static string GetSpecPrefix(string workingModeCode)
        {
            switch (workingModeCode)
            {
                case BRANCH: return "br:";
                case LABEL: return "lb:";
                case CHANGESET: return "cs:";
                case SHELVE: return "sh:";
                default: return null;
            }
        }
    }

    public class WorkspaceConfigurationCalculator
    {
        public void Calculate(WorkspaceInfo wkInfo, bool bMachineReadable)
        {
            WorkspaceSelector selector = new BaseCommandsImpl().GetWorkspaceSelector(wkInfo);
            CalculateFromSelector(selector, bMachineReadable);
        }

        public void CalculateFromSelector(WorkspaceSelector selector, bool bMachineReadable)
        {
            // The fields are emptied before the call, so any field the call leaves unset reads as
            // empty instead of holding a previous result.
            mRepository = string.Empty;
            mBranch = string.Empty;
            mLabel = string.Empty;
            mChangeset = string.Empty;
            mShelve = string.Empty;
            new BaseCommandsImpl().GetSelectorUserInformation(selector,
                ref mRepository, ref mBranch, ref mLabel, ref mChangeset, ref mShelve, bMachineReadable);
        }

        public string GetWorkingObject()
        {
            // The priority is label, then changeset, then shelve, then branch. The branch is
            // returned even when it is empty, and a selector with both a label and a branch yields
            // the label.
            if (!string.IsNullOrEmpty(mLabel))
                return mLabel;

            if (!string.IsNullOrEmpty(mChangeset))
                return mChangeset;

            if (!string.IsNullOrEmpty(mShelve))
                return mShelve;

            return mBranch;
        }

        public string GetWorkingModeCode()
        {
            // Uses the same priority as GetWorkingObject, and its literals equal the
            // WorkingModeCode constants, so the result can be passed to GetWorkingModeString and
            // GetSpecPrefix.
            if (!string.IsNullOrEmpty(mLabel))
                return "LB";

            if (!string.IsNullOrEmpty(mChangeset))
                return "CS";

            if (!string.IsNullOrEmpty(mShelve))
                return "SH";

            return "BR";
        }

        public string GetRepository()
        {
            return mRepository;
        }

        string mRepository;
        string mBranch;
        string mLabel;
        string mChangeset;
        string mShelve;
    }
}
