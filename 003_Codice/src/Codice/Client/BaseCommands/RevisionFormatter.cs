/*
 * Turns revision query results into string rows. It fills the shared columns through the base
 * formatters, then revision columns such as size, changeset, branch, hash and path. Branch names
 * go through a caching BranchNameResolver. Paths are looked up first in a per-instance cache, then
 * in the workspace tree loaded at construction, and any still missing are fetched from the server
 * in one batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class RevisionFormatter : RepObjectFormatter
    {
        public RevisionFormatter(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
            // The branch resolver and the workspace tree are set up once, here. With a workspace,
            // the whole tree is loaded even if no path field is requested.
            mBrNameResolver = new BranchNameResolver(repInfo);
            mPathResolver = GetPathResolverForWorkspace(wkInfo);
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// Builds an empty formatter with no repository, objects or fields. The branch and path
        /// resolvers stay null, so Resolve with no fields does nothing.
        /// </summary>
        protected RevisionFormatter() : base(
            null, new List<object>(), new string[] {}, null)
        {
        }

        public override string[][] Resolve()
        {
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "size":
                        ResolveAllFieldInstances(i, SizeResolver);
                        break;
                    case "changeset":
                        ResolveAllFieldInstances(i, ChangesetResolver);
                        break;
                    case "parent":
                        ResolveAllFieldInstances(i, ParentResolver);
                        break;
                    case "itemid":
                        ResolveAllFieldInstances(i, ItemResolver);
                        break;
                    case "type":
                        ResolveAllFieldInstances(i, TypeResolver);
                        break;
                    case "branch":
                        ResolveAllFieldInstances(i, BranchResolver);
                        break;
                    case "hash":
                        ResolveAllFieldInstances(i, HashResolver);
                        break;
                    case "hashalgorithm":
                        ResolveAllFieldInstances(i, HashAlgorithmResolver);
                        break;
                    case "item":
                    // "item" and "path" are aliases and give the same column.
                    case "path":
                        {
                            ResolveAllFieldPathInstances(i);
                            break;
                        }
                }
            }

            return mSolvedFields;
        }

        public string BranchResolver(object obj)
        {
            // Uses the resolver's per-instance cache: a branch id of -1 gives "", and handler
            // errors propagate to the caller.
            return mBrNameResolver.GetBranchName(((RevisionInfo)obj).BranchId);
        }

        protected virtual RevisionInfo GetRevisionInfoToResolve(int index)
        {
            // Virtual, so a subclass can supply the revision for a row differently. The static
            // path resolver pulls each row through this method as a delegate.
            return (RevisionInfo)mObjects[index];
        }

        protected void ResolveAllFieldPathInstances(int fieldIndex)
        {
            // Passes this instance's cache and workspace resolver, so paths fetched here are
            // reused by later Resolve calls on the same instance.
            ResolveAllFieldPathInstances(
                mRepInfo,
                mWkInfo,
                fieldIndex,
                mObjects.Length,
                mSolvedFields,
                mPathCache,
                mPathResolver,
                GetRevisionInfoToResolve);
        }

        /// <summary>
        /// Fills one path column in two passes. The first pass tries the cache, then the workspace
        /// tree. The second sends every still-missing item id to the server in one GetItemLastPath
        /// call. Example: item ids 10, 11 and 10, an empty cache and no workspace give itemIds [10,
        /// 11, 10] and missing rows [0, 1, 2]. One server call follows, only 10 and 11 enter the
        /// cache, and all three rows are filled.
        /// </summary>
        internal static void ResolveAllFieldPathInstances(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            int fieldIndex,
            int numObjects,
            string[][] solvedFields,
            Dictionary<long, string> pathCache,
            WorkspacePathResolver wkPathResolver,
            GetRevisionInfoToResolveDelegate getRevision)
        {
            List<long> itemIds = new List<long>();
            List<int> missingPathItemIndices = new List<int>();

            for (int i = 0; i < numObjects; i++)
            {
                RevisionInfo rev = getRevision(i);

                string path;

                // A cache hit is used as is, even when the cached value is null. Paths from the
                // workspace tree are not added to the cache.
                if (!pathCache.TryGetValue(rev.ItemId, out path)
                    && wkPathResolver != null)
                    path = wkPathResolver.GetPath(rev);

                // The value may be null for now; the second pass fills it.
                solvedFields[i][fieldIndex] = path;

                // The path could not be resolved or the path was not in the cache, so add it to itemIds.
                if (path == null)
                {
                    itemIds.Add(rev.ItemId);
                    missingPathItemIndices.Add(i);
                }
            }

            // When every path resolved locally, no server call is made.
            if (itemIds.Count == 0)
                return;

            long[] itemIdsArray = itemIds.ToArray();

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            // The returned array lines up with itemIdsArray. The cache loop below checks
            // ContainsKey, because an item id repeats when several revisions of one item are
            // listed.
            string[] itemPaths =
                wkTreeHandler.GetItemLastPath(
                    repInfo, wkInfo, itemIdsArray);

            // Cache the paths in the cache
            for (int i = 0; i < itemPaths.Length; i++)
                if (!pathCache.ContainsKey(itemIdsArray[i]))
                    pathCache.Add(itemIdsArray[i], itemPaths[i]);

            for (int i = 0; i < missingPathItemIndices.Count; i++)
            {
                // missingPathItemIndices[i] is the row whose item id sits at itemIdsArray[i], so
                // itemPaths[i] belongs to that row.
                int index = missingPathItemIndices[i];

                // A null or empty server path is shown as a localized "no path found" message
                // instead of a blank.
                if (itemPaths[i] == null || itemPaths[i] == string.Empty)
                {
                    solvedFields[index][fieldIndex] =
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdMsgNopathfound);
                    continue;
                }

                solvedFields[index][fieldIndex] = itemPaths[i];
            }
        }

        internal static WorkspacePathResolver GetPathResolverForWorkspace(WorkspaceInfo wkInfo)
        {
            // Without a workspace there is no tree resolver, so every path not already cached goes
            // to the server batch.
            if (wkInfo == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode rootNode =
                wkTreeHandler.GetWorkspaceTree(
                    wkInfo, wkInfo.ClientPath, true);

            // The resolver is rooted at the workspace's client path, using the tree loaded just
            // above.
            return new WorkspacePathResolver(rootNode, wkInfo.ClientPath);
        }

        protected string TypeResolver(object obj)
        {
            // The numeric item type is turned into its display string by StringItemType.
            return StringItemType.GetItemType(((RevisionInfo)obj).Type);
        }

        internal static string SizeResolver(object obj)
        {
            return ((RevisionInfo)obj).Size.ToString();
        }

        // Displaying the checksums in base64 format.
        internal static string HashResolver(object obj)
        {
            RevisionInfo rev = (RevisionInfo)obj;
            // An empty hash gives "". Otherwise the raw hash bytes are shown as Base64 with no
            // line breaks.
            return rev.Hash.IsEmpty ? string.Empty : Convert.ToBase64String(
                    rev.Hash.Hash, Base64FormattingOptions.None);
        }

        internal static string HashAlgorithmResolver(object obj)
        {
            RevisionInfo rev = (RevisionInfo)obj;
            // Gives the algorithm's display name, or "" when no hash is stored.
            return rev.Hash.IsEmpty ? string.Empty : HashAlgorithmTypeDisplay.GetDisplayName(
                    rev.Hash.HashAlgorithm);
        }

        internal static string ChangesetResolver(object obj)
        {
            return ChangesetResolver((RevisionInfo)obj);
        }

        internal static string ChangesetResolver(RevisionInfo rev)
        {
            // A checked-out revision shows "-1" instead of its changeset number.
            if (rev.CheckedOut)
                return "-1";

            return rev.Changeset.ToString();
        }

        internal static string ParentResolver(object obj)
        {
            return ((RevisionInfo)obj).ParentId.ToString();
        }

        internal static string ItemResolver(object obj)
        {
            return ((RevisionInfo)obj).ItemId.ToString();
        }

        BranchNameResolver mBrNameResolver;

        WorkspacePathResolver mPathResolver;
        WorkspaceInfo mWkInfo;
        /// <summary>
        /// Keyed by item id and owned by this instance, so it lasts across Resolve calls and across
        /// the "item" and "path" columns.
        /// </summary>
        Dictionary<long, string> mPathCache = new Dictionary<long, string>();
    }
}
