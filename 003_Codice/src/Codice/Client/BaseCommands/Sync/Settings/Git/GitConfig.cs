/*
 * Holds the settings read from the git sync configuration file: author-to-email pairs,
 * git-to-RepositorySpec repository mappings, and lists of submodule URLs and xlinked repository
 * names to skip. The parsers fill one instance through the Add methods and through the list that
 * GetRepositoryMappings returns. The sync code then reads it back through the Get methods. Every
 * list getter returns the live field, so adding to a returned list changes this config.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitConfig
    {
        /// <summary>
        /// Returns null for an unknown author instead of throwing, and AddMailMapping relies on
        /// that null to detect an author already present.
        /// </summary>
        public string GetMail(string author)
        {
            string result;
            if (!mEmailsMapping.TryGetValue(author, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Linear scan in insertion order: the first mapping whose git URL equals the argument
        /// wins, using ordinal, case-sensitive string equality. Returns null when none matches.
        /// </summary>
        public GitRepositoryMapping GetRepositoryMapping(string gitRepositoryUrl)
        {
            foreach (GitRepositoryMapping repMapping in mRepositoriesMapping)
            {
                if (repMapping.GitRepository.Url.Equals(gitRepositoryUrl))
                    return repMapping;
            }

            return null;
        }

        /// <summary>
        /// Same first-match scan, but it compares the RepositorySpec side through its Equals.
        /// </summary>
        public GitRepositoryMapping GetRepositoryMapping(RepositorySpec plasticRepository)
        {
            foreach (GitRepositoryMapping repMapping in mRepositoriesMapping)
            {
                if (repMapping.PlasticRepository.Equals(plasticRepository))
                    return repMapping;
            }

            return null;
        }

        public void AddXlinkedRepositoryToIgnore(string repName)
        {
            mXlinkedRepositoyToIgnore.Add(repName);
        }

        public void AddSubmoduleGitUrlToIgnore(string gitUrl)
        {
            mSubmodulesGitUrlToIgnore.Add(gitUrl);
        }

        public List<string> GetXlinkedRepositoryToIgnore()
        {
            return mXlinkedRepositoyToIgnore;
        }

        public List<string> GetSubmoduleGitUrlsToIgnore()
        {
            return mSubmodulesGitUrlToIgnore;
        }

        public List<GitRepositoryMapping> GetRepositoryMappings()
        {
            return mRepositoriesMapping;
        }

        /// <summary>
        /// The first email for an author wins, and later lines for the same author are dropped
        /// silently. For example, "ann = a1" followed by "ann = a2" keeps a1. An empty email still
        /// counts as present, because GetMail returns an empty string rather than null.
        /// </summary>
        internal void AddMailMapping(string author, string email)
        {
            if (GetMail(author) != null)
                return;

            mEmailsMapping.Add(author, email);
        }

        List<string> mSubmodulesGitUrlToIgnore = new List<string>();
        List<string> mXlinkedRepositoyToIgnore = new List<string>();
        /// <summary>
        /// Keys use the default comparer, so author names are matched case-sensitively.
        /// </summary>
        Dictionary<string, string> mEmailsMapping = new Dictionary<string, string>();
        List<GitRepositoryMapping> mRepositoriesMapping = new List<GitRepositoryMapping>();
    }
}
