/*
 * Translates between repository xlinks and Git submodule references during sync. Each xlink or
 * foreign xlink is first resolved to a GitRepositoryMapping, through its repository spec or its
 * Git URL, using the injected IRepositoryMapper. Entries listed in IgnoredEntries resolve to null,
 * and callers then return null. An unlisted entry with no mapping throws a CmClientException that
 * names the config file. Commit and changeset lookups go through one IRepositoryTranslator per
 * mapping, built on first use and cached in mTranslators. ConfigRepositoryMapper supplies the
 * mappings from a GitConfig.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public class GitXlinkTranslator :
        GitXlinkPusher.ITranslator,
        IGitXlinkTranslator
    {
        /// <summary>
        /// Either list may be null, in which case nothing is ignored by that key.
        /// </summary>
        public class IgnoredEntries
        {
            public List<string> GitUrls;
            public List<string> RepNames;
        }

        public interface IRepositoryMapper
        {
            GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec);
            GitRepositoryMapping GetRepositoryMapping(string gitUrl);
        }

        public GitXlinkTranslator(
            RepositoryInfo repInfo,
            IRepositoryMapper repoMapper,
            RepositoryTranslator.IPlasticOperationsBuilder plasticOperationsBuilder,
            IgnoredEntries ignoredEntries)
        {
            mRepInfo = repInfo;
            mRepositoryMapper = repoMapper;
            mPlasticOperationsBuilder = plasticOperationsBuilder;
            mIgnoreEntries = ignoredEntries;
        }

        public string GetForeignRepositoryUrl(Xlink xlink)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(xlink);
            // Null here means the repository is ignored, and GitXlinkPusher then leaves the
            // submodule out.
            if (mapping == null)
                return null;

            return mapping.GitRepository.Url;
        }

        public TreeForeignXlink GetForeignXlinkNode(
            Xlink xlink,
            string rootRepName,
            long rootCset)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(xlink);
            if (mapping == null)
                return null;

            IRepositoryTranslator translator = GetRepositoryTranslator(mapping);

            // Asks the mapping's translator for the Git commit of the xlink's target changeset,
            // passing the root repository name and changeset; with no commit, no foreign xlink is
            // produced.
            string commit = translator.GetChangesetCommit(
                xlink.ChangesetGuid, rootRepName, rootCset);

            if (ForeignRevision.IsNullOrEmpty(commit))
                return null;

            return new TreeForeignXlink(
                commit,
                xlink.Name,
                mapping.GitRepository.Url);
        }

        public Xlink GetNewXlink(TreeForeignXlink foreignXlink)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(foreignXlink);
            if (mapping == null)
                return null;

            // The foreign commit is turned into the changeset GUID in the mapped repository before
            // the new xlink is built.
            Guid csetGuid = GetCommitChangeset(mapping, foreignXlink.Revision);

            Xlink xlink = BuildNewXlink(foreignXlink.Name, csetGuid, mapping);

            return xlink;
        }

        public Xlink GetEditedXlink(TreeForeignXlink foreignXlink, Xlink parent)
        {
            // An edited foreign xlink may have an empty target URL, in which case the parent
            // xlink's own repository decides the mapping.
            GitRepositoryMapping mapping = GetEditedXlinkMapping(foreignXlink, parent);
            if (mapping == null)
                return null;

            // An edit may only change the changeset; a foreign xlink that now resolves to another
            // repository fails this assertion.
            CmAssert.AssertTrue(IsSameRepository(mapping, parent),
                "A Xlink cannot be edited to point to a different repository.");

            Guid csetGuid = GetCommitChangeset(mapping, foreignXlink.Revision);

            // Starts from a clone of the parent, so the other xlink settings are kept and only the
            // changeset GUID changes.
            Xlink xlink = parent.CloneXlink();
            xlink.ChangesetGuid = csetGuid;

            return xlink;
        }

        public bool IsSameTargetRepository(
            TreeForeignXlink foreignXlink,
            Xlink xlink)
        {
            GitRepositoryMapping mapping =
                GetEditedXlinkMapping(foreignXlink, xlink);

            // An ignored target cannot be compared, so it counts as the same repository.
            if (mapping == null)
                return true;

            return IsSameRepository(mapping, xlink);
        }

        protected virtual IRepositoryTranslator GetRepositoryTranslator(GitRepositoryMapping mapping)
        {
            // Reuses a translator already built for this mapping; otherwise builds one with the
            // operations builder and caches it for later calls.
            foreach (IRepositoryTranslator translator in mTranslators)
            {
                if (translator.Mapping != mapping)
                    continue;

                return translator;
            }

            RepositoryTranslator translatorToBuild =
                RepositoryTranslator.Build(mapping, mPlasticOperationsBuilder);

            mTranslators.Add(translatorToBuild);
            return translatorToBuild;
        }

        bool IsSameRepository(GitRepositoryMapping mapping, Xlink parent)
        {
            RepositorySpec repSpec = XlinkResolver.Get().GetValidRepositorySpec(parent, mRepInfo);
            return repSpec.Equals(mapping.PlasticRepository);
        }

        static Xlink BuildNewXlink(string name, Guid csetGuid, GitRepositoryMapping mapping)
        {
            Xlink xlink = new Xlink();
            // Each new xlink gets a fresh GUID and points at the root of the mapped repository,
            // taking its relative-server and writable flags from the mapping.
            xlink.GUID = Guid.NewGuid();
            xlink.Root = "/";
            xlink.Name = name;
            xlink.ChangesetGuid = csetGuid;
            xlink.RelativeServer = mapping.bIsRelativeServer;
            xlink.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                mapping.PlasticRepository.Name,
                mapping.PlasticRepository.Server);
            xlink.Writable = mapping.bIsWritable;
            return xlink;
        }

        GitRepositoryMapping GetEditedXlinkMapping(
            TreeForeignXlink foreignXlink,
            Xlink parent)
        {
            if (!string.IsNullOrEmpty(foreignXlink.TargetUrl))
                return GetRepositoryMapping(foreignXlink);

            return GetRepositoryMapping(parent);
        }

        GitRepositoryMapping GetRepositoryMapping(Xlink xlink)
        {
            RepositorySpec repSpec = XlinkResolver.Get().GetValidRepositorySpec(xlink, mRepInfo);
            if (IsIgnored(repSpec))
                return null;

            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(repSpec);

            if (mapping != null)
                return mapping;

            throw new CmClientException(
                "BISYNC_MISSING_SUBMODULE_CONFIGURATION",
                repSpec.ToDisplayString(),
                GitConfigManager.GetConfigFile());
        }

        Guid GetCommitChangeset(GitRepositoryMapping mapping, string commit)
        {
            IRepositoryTranslator translator = GetRepositoryTranslator(mapping);
            return translator.GetCommitChangeset(commit);
        }

        GitRepositoryMapping GetRepositoryMapping(TreeForeignXlink foreignXlink)
        {
            if (IsIgnored(foreignXlink.TargetUrl))
                return null;

            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(foreignXlink.TargetUrl);

            if (mapping != null)
                return mapping;

            throw new CmClientException(
                "BISYNC_MISSING_SUBMODULE_CONFIGURATION",
                foreignXlink.TargetUrl,
                GitConfigManager.GetConfigFile());
        }

        bool IsIgnored(string gitUrl)
        {
            // A missing target URL is treated as ignored, so such foreign xlinks map to nothing
            // instead of throwing.
            if (gitUrl == null)
                return true;

            if (mIgnoreEntries == null || mIgnoreEntries.GitUrls == null)
                return false;

            return mIgnoreEntries.GitUrls.Contains(gitUrl);
        }

        bool IsIgnored(RepositorySpec repSpec)
        {
            // Repository specs are matched by name only, so the server part plays no role here.
            if (mIgnoreEntries == null || mIgnoreEntries.RepNames == null)
                return false;

            return mIgnoreEntries.RepNames.Contains(repSpec.Name);
        }

        protected GitXlinkTranslator.IgnoredEntries mIgnoreEntries;
        protected GitXlinkTranslator.IRepositoryMapper mRepositoryMapper;
        protected RepositoryTranslator.IPlasticOperationsBuilder mPlasticOperationsBuilder;
        RepositoryInfo mRepInfo;

        protected IList<IRepositoryTranslator> mTranslators = new List<IRepositoryTranslator>();
    }

    public class ConfigRepositoryMapper :
        GitXlinkTranslator.IRepositoryMapper
    {
        public ConfigRepositoryMapper(GitConfig config)
        {
            // Both lookups are passed straight to this GitConfig.
            mGitConfig = config;
        }

        public GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec)
        {
            return mGitConfig.GetRepositoryMapping(repSpec);
        }

        public GitRepositoryMapping GetRepositoryMapping(string gitUrl)
        {
            return mGitConfig.GetRepositoryMapping(gitUrl);
        }

        private GitConfig mGitConfig;
    }
}
