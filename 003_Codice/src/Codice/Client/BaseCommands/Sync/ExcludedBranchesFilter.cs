/*
 * Tells whether a branch or remote reference must be left out of synchronization, based on a
 * config file of names grouped by repository. The file is read lazily on the first IsExcluded
 * call. A line starting with "rep:" opens a section, and each following non-blank line up to the
 * next such line is an excluded name for that repository. Local branch names and remote reference
 * names are looked up in the same set.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Foreign;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    internal class ExcludedBranchesFilter
    {
        public ExcludedBranchesFilter(RepositoryInfo repInfo)
        {
            mRepInfo = repInfo;
        }

        internal bool IsExcluded(BranchReferenceMap map)
        {
            // A missing file still leaves an empty set, so the file is checked only once per
            // instance.
            if (!IsInitialized())
                Initialize();

            if (IsReferenceExcluded(map.Reference))
                return true;

            return IsBranchExcluded(map.Branch);
        }

        bool IsReferenceExcluded(ForeignReference foreignBranch)
        {
            if (foreignBranch == null)
                return false;

            return mExcludedBranches.ContainsKey(foreignBranch.Name);
        }

        bool IsBranchExcluded(BranchInfo branchInfo)
        {
            if (branchInfo == null)
                return false;

            return mExcludedBranches.ContainsKey(branchInfo.Name);
        }

        bool IsInitialized()
        {
            return mExcludedBranches != null;
        }

        void Initialize()
        {
            mExcludedBranches = new Dictionary<string, object>();

            string excludedBranchesFilePath = ConfigFileLocation.GetConfigFilePath(
                EXCLUDED_BRANCHES_FILE_NAME);

            if (!File.Exists(excludedBranchesFilePath))
                return;

            using (StreamReader reader = new StreamReader(excludedBranchesFilePath))
            {
                ReadExcludedBranchesForRepository(reader, mRepInfo.GetRepSpec());
            }
        }

        /// <summary>
        /// Reads only the first section whose spec matches; another "rep:" line after it ends the
        /// read. Names are trimmed, and duplicates collapse into one key.
        /// </summary>
        void ReadExcludedBranchesForRepository(
            StreamReader reader, RepositorySpec targetRepository)
        {
            bool bIsTargetRepSection = false;

            string content;
            while ((content = reader.ReadLine()) != null)
            {
                content = content.Trim();

                if (content == string.Empty)
                    continue;

                if (IsRepositoryDefinition(content))
                {
                    if (bIsTargetRepSection)
                        return;
                    bIsTargetRepSection = IsTargetRepository(content, targetRepository);
                    continue;
                }

                if (!bIsTargetRepSection)
                    continue;

                // Only the key matters, so the dictionary serves as a set.
                mExcludedBranches[content] = null;
            }
        }

        bool IsRepositoryDefinition(string line)
        {
            return line.StartsWith(REP_PREFIX);
        }

        /// <summary>
        /// The text after the prefix must equal the repository's display string exactly, case
        /// included; spaces after "rep:" are allowed.
        /// </summary>
        bool IsTargetRepository(string line, RepositorySpec targetRepository)
        {
            string specString = line.Substring(
                REP_PREFIX.Length).TrimStart();

            return specString.Equals(targetRepository.ToDisplayString());
        }

        const string EXCLUDED_BRANCHES_FILE_NAME =
            "sync_excluded_branches.conf";
        const string REP_PREFIX = "rep:";

        RepositoryInfo mRepInfo;
        /// <summary>
        /// Null until Initialize runs, which IsInitialized relies on.
        /// </summary>
        Dictionary<string, object> mExcludedBranches;
    }
}
