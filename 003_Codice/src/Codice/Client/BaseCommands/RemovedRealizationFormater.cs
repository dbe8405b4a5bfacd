/*
 * Formats removal records (RemovedRealizationInfo) into text rows. The columns are the item id,
 * the directory revision the item was removed from, that revision's branch name and changeset, and
 * the removed path mapped into the workspace. The constructor fixes the client root and a branch
 * name resolver for the repository. Resolve runs the base pass and then fills each requested
 * column.
 */
using System;
using System.Collections;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class RemovedRealizationFormater : RepObjectFormatter
    {
        public RemovedRealizationFormater(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
            // A null workspace roots paths at the bare platform separator.
            mClientPath = (wkInfo == null ?
                Path.DirectorySeparatorChar.ToString() :
                wkInfo.ClientPath);
            mBrNameResolver = new BranchNameResolver(repInfo);
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "itemid":
                        ResolveAllFieldInstances(i, ItemResolver);
                        break;
                    case "branch":
                        ResolveAllFieldInstances(i, BranchResolver);
                        break;
                    case "dirrevid":
                        ResolveAllFieldInstances(i, DirRevResolver);
                        break;
                    case "changeset":
                        ResolveAllFieldInstances(i, ChangesetResolver);
                        break;
                    // "item" and "path" yield the same workspace path.
                    case "item":
                    case "path":
                        ResolveAllFieldInstances(i, PathResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        private string ItemResolver(Object obj)
        {
            RemovedRealizationInfo removedInfo = (RemovedRealizationInfo)obj;
            return removedInfo.ItemId.ToString();
        }

        private string DirRevResolver(Object obj)
        {
            RemovedRealizationInfo removedInfo = (RemovedRealizationInfo)obj;
            return removedInfo.DirRev.Id.ToString();
        }

        private string BranchResolver(Object obj)
        {
            RemovedRealizationInfo removedInfo = (RemovedRealizationInfo)obj;
            return mBrNameResolver.GetBranchName(removedInfo.DirRev.BranchId);
        }

        /// <summary>
        /// Delegates to RevisionFormatter with the entry's DirRev, so the changeset shown is the
        /// one for that directory revision.
        /// </summary>
        static string ChangesetResolver(Object obj)
        {
            RemovedRealizationInfo removedInfo = (RemovedRealizationInfo)obj;
            return RevisionFormatter.ChangesetResolver(removedInfo.DirRev);
        }

        /// <summary>
        /// Unlike the other resolvers here, this one returns empty text for a null entry. After
        /// slash conversion the first character of CmPath is dropped, so Path.Combine appends the
        /// rest under mClientPath. With no workspace, "/lib/x.cs" becomes the separator followed by
        /// lib and x.cs.
        /// </summary>
        private string PathResolver(Object obj)
        {
            RemovedRealizationInfo info = (RemovedRealizationInfo)obj;

            if (info == null ||
                info.CmPath == null ||
                info.CmPath == string.Empty)
                return string.Empty;

            return Path.Combine(mClientPath,
                info.CmPath.Replace('/', Path.DirectorySeparatorChar).Substring(1));
        }

        private string mClientPath;
        private BranchNameResolver mBrNameResolver;
    }
}
