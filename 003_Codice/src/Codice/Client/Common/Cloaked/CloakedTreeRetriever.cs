/*
 * Builds a repository tree with cloaked paths removed. It first asks the server to apply the
 * cloaking rules, and if that fails it fetches the full tree and cloaks it on the client. Each
 * public retrieval method takes the same path: GetCloakedInfo gathers the rules and decides
 * whether workspace rules must be sent, then the server's cloaked-tree call is tried. An
 * encryption-required error triggers one retry with workspace rules supplied by the client. A
 * not-supported error marks the server as old, so this call and later ones within the cache window
 * cloak locally through TreeCloaker.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Commands;

namespace Codice.Client.Common.Cloaked
{
    public static class CloakedTreeRetriever
    {
        /// <summary>
        /// Returns the tree of changeset csetNumber under cmpath with cloaked items removed, or
        /// null when the local lookup finds no tree. Exceptions other than the encryption and
        /// not-supported cases propagate, and so does any exception from the retry after an
        /// encryption error.
        /// </summary>
        public static TreeNode GetChangesetTree(
            string repMountPath,
            RepositoryInfo repInfo,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            IItemHandler itemHandler,
            ICloakedRulesLoader rulesLoader)
        {
            CloakedInfo cloakedInfo = GetCloakedInfo(
                repMountPath,
                repInfo,
                cmpath,
                rulesLoader);

            // Servers cached as old skip the server-side call entirely, because GetCloakedInfo has
            // already loaded workspace rules for them.
            if (!cloakedInfo.IsOldServerVersion)
            {
                try
                {
                    return itemHandler.GetChangesetCloakedTree(
                        repInfo.Id,
                        csetNumber,
                        cmpath,
                        treeOptions,
                        CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                        repMountPath,
                        cloakedInfo.Options);
                }
                catch (Exception e)
                {
                    // An encrypted server needs the workspace rules from the client, so the
                    // WkCloakedRulesFromClient flag is set and the rules are recombined before the
                    // call is retried once; the retry has no handler of its own.
                    if (HandleIsEncryptedServerException(repInfo.Server, e))
                    {
                        cloakedInfo.Options |= CloakedOptions.WkCloakedRulesFromClient;
                        cloakedInfo.WkRules = 
                            GetCloakedRulesForServerWithEncryption(repInfo, csetNumber, rulesLoader);

                        return itemHandler.GetChangesetCloakedTree(
                            repInfo.Id,
                            csetNumber,
                            cmpath,
                            treeOptions,
                            CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                            repMountPath,
                            cloakedInfo.Options);
                    }

                    // A not-supported error records the server as old and falls through to the
                    // local path below; throw; rethrows every other error with its original stack.
                    if (!HandleIsNotSupportedMethodException(repInfo.Server, e))
                        throw;
                }
            }

            TreeNode tree = itemHandler.GetChangesetTree(
                repInfo.Id,
                csetNumber,
                cmpath,
                treeOptions);

            if (tree == null)
                return null;

            // WkRules is still null when GetCloakedInfo took the root-path shortcut, and cloaking
            // locally needs them, so they are loaded here.
            if (cloakedInfo.WkRules == null)
                cloakedInfo.WkRules = rulesLoader.GetWorkspaceRules();

            return TreeCloaker.CloakTree(cmpath, tree,
                repMountPath,
                CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules));
        }

        /// <summary>
        /// Picks the workspace rules to send to an encrypted server. A csetNumber of -1 uses the
        /// local workspace rules; otherwise the rules at that changeset are downloaded. A failed
        /// download is logged and replaced by the local workspace rules instead of being rethrown.
        /// </summary>
        static List<string> GetCloakedRulesForServerWithEncryption(
            RepositoryInfo repInfo,
            long csetNumber,
            ICloakedRulesLoader rulesLoader)
        {
            if (csetNumber == -1)
                return rulesLoader.GetWorkspaceRules();

            try
            {
                return rulesLoader.DownloadRulesFromServer(repInfo, csetNumber);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error downloading the cloaked file from encrypted server: {0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);

                return rulesLoader.GetWorkspaceRules();
            }
        }

        /// <summary>
        /// Same flow as GetChangesetTree but for the head changeset of branch brId, with the tree
        /// wrapped in a SelectorContent; the local path returns null when either the content or its
        /// Tree is missing.
        /// </summary>
        public static SelectorContent GetBranchHeadTree(
            string repMountPath,
            RepositoryInfo repInfo,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            IItemHandler itemHandler,
            ICloakedRulesLoader rulesLoader)
        {
            CloakedInfo cloakedInfo = GetCloakedInfo(
                repMountPath,
                repInfo,
                cmpath,
                rulesLoader);

            if (!cloakedInfo.IsOldServerVersion)
            {
                try
                {
                    return itemHandler.GetLastChangesetCloakedTreeOnBranch(
                        repInfo.Id,
                        brId,
                        cmpath,
                        treeOptions,
                        CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                        repMountPath,
                        cloakedInfo.Options);
                }
                catch (Exception e)
                {
                    if (HandleIsEncryptedServerException(repInfo.Server, e))
                    {
                        // The head changeset is looked up only to know which rules to download;
                        // when none is found, -1 makes the rules fall back to the local workspace
                        // rules.
                        ChangesetInfo lastCSet = itemHandler.GetLastChangesetOnBranch(
                            repInfo.Id, brId);

                        cloakedInfo.Options |= CloakedOptions.WkCloakedRulesFromClient;
                        cloakedInfo.WkRules =
                            GetCloakedRulesForServerWithEncryption(
                                repInfo,
                                lastCSet != null ? lastCSet.ChangesetId : -1,
                                rulesLoader);

                        return itemHandler.GetLastChangesetCloakedTreeOnBranch(
                            repInfo.Id,
                            brId,
                            cmpath,
                            treeOptions,
                            CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                            repMountPath,
                            cloakedInfo.Options);
                    }

                    if (!HandleIsNotSupportedMethodException(repInfo.Server, e))
                        throw;
                }
            }

            SelectorContent selectorContent = itemHandler.GetLastChangesetTreeOnBranch(
                repInfo.Id, brId, cmpath, treeOptions);

            if (selectorContent == null || selectorContent.Tree == null)
                return null;

            if (cloakedInfo.WkRules == null)
                cloakedInfo.WkRules = rulesLoader.GetWorkspaceRules();

            // Only the Tree inside the SelectorContent is replaced; the rest of the object from
            // the item handler is returned as it came.
            selectorContent.Tree = TreeCloaker.CloakTree(cmpath, selectorContent.Tree,
                repMountPath,
                CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules));

            return selectorContent;
        }

        /// <summary>
        /// Same flow for the changeset of a revision spec. On the encryption path the rules follow
        /// revSpec.changesetNumber, so -1 there selects the local workspace rules. The local path
        /// gets the tree through RevisionTreeRetriever.
        /// </summary>
        public static TreeNode GetRevisionTree(
            string repMountPath,
            RepositoryInfo repInfo,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            IItemHandler itemHandler,
            ICloakedRulesLoader rulesLoader)
        {
            CloakedInfo cloakedInfo = GetCloakedInfo(
                repMountPath,
                repInfo,
                cmPath,
                rulesLoader);

            if (!cloakedInfo.IsOldServerVersion)
            {
                try
                {
                    return itemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                        repInfo.Id,
                        revSpec,
                        cmPath,
                        treeOptions,
                        CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                        repMountPath,
                        cloakedInfo.Options);
                }
                catch (Exception e)
                {
                    if (HandleIsEncryptedServerException(repInfo.Server, e))
                    {
                        cloakedInfo.Options |= CloakedOptions.WkCloakedRulesFromClient;
                        cloakedInfo.WkRules = GetCloakedRulesForServerWithEncryption(
                            repInfo,
                            revSpec.changesetNumber,
                            rulesLoader);

                        return itemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                            repInfo.Id,
                            revSpec,
                            cmPath,
                            treeOptions,
                            CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules),
                            repMountPath,
                            cloakedInfo.Options);
                    }

                    if (!HandleIsNotSupportedMethodException(repInfo.Server, e))
                        throw;
                }
            }

            TreeNode tree = RevisionTreeRetriever.GetRevisionTree(
                repInfo.Id, revSpec, itemHandler, treeOptions);

            if (tree == null)
                return null;

            if (cloakedInfo.WkRules == null)
                cloakedInfo.WkRules = rulesLoader.GetWorkspaceRules();

            return TreeCloaker.CloakTree(cmPath, tree,
                repMountPath,
                CombineRules(cloakedInfo.WkRules, cloakedInfo.ClientRules, cloakedInfo.GlobalRules));
        }

        /// <summary>
        /// Cloaks only the given xlink paths of an already built tree, always on the client, with
        /// all three rule sets freshly loaded and the server caches unused. An empty xlinkPaths
        /// list returns fullTree unchanged without loading any rules.
        /// </summary>
        public static TreeNode CloakXlinks(
            string repMountPath,
            RepositorySpec repSpec,
            string treeCmPath,
            TreeNode fullTree,
            List<string> xlinkPaths,
            ICloakedRulesLoader rulesLoader)
        {
            if (xlinkPaths.Count == 0)
                return fullTree;

            List<string> combinedRules = CombineRules(
                rulesLoader.GetWorkspaceRules(),
                rulesLoader.GetClientRules(),
                rulesLoader.GetGlobalRules(repSpec));

            return TreeCloaker.CloakXlinksWithExceptionRules(
                treeCmPath,
                fullTree,
                repMountPath,
                xlinkPaths,
                combinedRules);
        }

        /// <summary>
        /// Client and global rules are always loaded. For a server cached as old, workspace rules
        /// are loaded and Options keeps its default, since no server-side call follows. Otherwise
        /// Options gets case-insensitive matching when the local file system needs it, and
        /// workspace rules are sent with the client flag except in the root case below.
        /// </summary>
        static CloakedInfo GetCloakedInfo(
            string repMountPath,
            RepositoryInfo repInfo,
            string cmPath,
            ICloakedRulesLoader rulesLoader)
        {
            CloakedInfo result = new CloakedInfo();
            result.WkRules = null;
            result.ClientRules = rulesLoader.GetClientRules();
            result.GlobalRules = GetGlobalRules(repInfo, rulesLoader);

            result.IsOldServerVersion = mOldVersionServers.IsOldVersionServer(repInfo.Server);
            if (result.IsOldServerVersion)
            {
                result.WkRules = rulesLoader.GetWorkspaceRules();
                return result;
            }

            result.Options = PathHelper.IsCaseInsensitiveFs() ?
                CloakedOptions.CaseInsensitiveMatching : CloakedOptions.None;

            // Root mount and root path with workspace rules unchanged locally: WkRules stays null
            // and the flag stays clear, so only client and global rules go into the request.
            if (repMountPath == "/" &&
                cmPath == "/" &&
                !rulesLoader.AreWorkspaceRulesLocallyChanged())
            {
                return result;
            }

            result.WkRules = rulesLoader.GetWorkspaceRules();
            result.Options |= CloakedOptions.WkCloakedRulesFromClient;
            return result;
        }

        /// <summary>
        /// Only a CmException whose KeyMessage is SERVER_ENCRYPTION_NEEDED counts. When it matches,
        /// the server is added to the encrypted-server cache before true is returned.
        /// </summary>
        static bool HandleIsEncryptedServerException(string server, Exception e)
        {
            if (!(e is CmException))
                return false;

            if (((CmException)e).KeyMessage != "SERVER_ENCRYPTION_NEEDED")
                return false;

            mLog.InfoFormat(
                "The server '{0}' is encrypted, the workspace rules must be sent",
                server);

            mEncryptedServers.SetEncryptedServer(server);
            return true;
        }

        /// <summary>
        /// When the error says the cloaked-tree method is missing, the server is cached as old, so
        /// GetCloakedInfo reports IsOldServerVersion for it until the entry expires.
        /// </summary>
        static bool HandleIsNotSupportedMethodException(string server, Exception e)
        {
            if (NotSupportedMethod.IsNotSupportedMethodError(e))
            {
                mLog.InfoFormat(
                    "The server '{0}' doesn't support cloaked trees. Error: {1}{2}{3}",
                    ResolveServer.ToDisplayString(server), e.Message,
                    Environment.NewLine, e.StackTrace);

                mOldVersionServers.SetOldVersionServer(server);
                return true;
            }

            return false;
        }

        static List<string> GetGlobalRules(
            RepositoryInfo repInfo,
            ICloakedRulesLoader rulesLoader)
        {
            RepositorySpec repSpec = repInfo.GetRepSpec();
            return rulesLoader.GetGlobalRules(repSpec);
        }

        /// <summary>
        /// Concatenates the rules into a new list in the order workspace, client, global, keeping
        /// duplicates. wkRules may be null, but clientRules and globalRules are read without a null
        /// check and must be non-null. Example: wk {a}, client {}, global {b, c} gives {a, b, c}.
        /// </summary>
        static List<string> CombineRules(
            List<string> wkRules,
            List<string> clientRules,
            List<string> globalRules)
        {
            List<string> result = new List<string>();

            if (wkRules != null && wkRules.Count > 0)
                result.AddRange(wkRules);

            if (clientRules.Count > 0)
                result.AddRange(clientRules);

            if (globalRules.Count > 0)
                result.AddRange(globalRules);

            return result;
        }

        /// <summary>
        /// Mutable per-call state; the encryption retry changes Options and WkRules on this same
        /// instance before the rules are recombined.
        /// </summary>
        class CloakedInfo
        {
            internal List<string> WkRules;
            internal List<string> ClientRules;
            internal List<string> GlobalRules;
            internal CloakedOptions Options;
            internal bool IsOldServerVersion;
        }

        /// <summary>
        /// Static and shared by every caller in the process; both cache types do their own locking.
        /// </summary>
        static OldVersionServerCache mOldVersionServers = new OldVersionServerCache();
        static EncryptedServerCache mEncryptedServers = new EncryptedServerCache();
        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
            "CloakedTreeRetriever");
    }
}
