/*
 * Extends link formatting to merge links, which also carry a base object. After the LinkFormatter
 * pass, each field is dispatched again with a third flag for the "base" prefix. Base-prefixed
 * fields then resolve against BaseObject, and src/dst fields against the matching side, through
 * the inherited ResolveAllFieldInstances. It adds changeset, branch and contributor columns that
 * work on ChangesetInfo or RevisionInfo sides, turning branch ids into names through a resolver
 * built for this formatter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class MergeFormatter : LinkFormatter
    {
        public MergeFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
            mBrNameResolver = new BranchNameResolver(repInfo);
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                // Sets the base flag first and then the src/dst flags. GetObjectToResolve checks
                // the base flag first, so a field starting with "base" always reads BaseObject.
                SetLinkedObject(mFields[i]);
                switch (mFields[i])
                {
                    case "srcid":
                        ResolveAllFieldInstances(i, IdResolver);
                        break;
                    case "basedate":
                        ResolveAllFieldInstances(i, DateResolver);
                        break;
                    case "basecomment":
                        ResolveAllFieldInstances(i, CommentResolver);
                        break;
                    case "baseowner":
                        CacheOwnerNames(GetObjectsToResolve());
                        ResolveAllFieldInstances(i, OwnerResolver);
                        break;
                    case "baserepid":
                        ResolveAllFieldInstances(i, RepIdResolver);
                        break;
                    case "baserepserver":
                        ResolveAllFieldInstances(i, RepServerResolver);
                        break;
                    case "basechangeset":
                    case "srcchangeset":
                    case "dstchangeset":
                        ResolveAllFieldInstances(i, ChangesetFormatter.ChangesetIdResolver);
                        break;
                    case "basebranch":
                    case "srcbranch":
                    case "dstbranch":
                        ResolveAllFieldInstances(i, BranchResolver);
                        break;
                    case "src":
                    case "dst":
                        ResolveAllFieldInstances(i, ContributorResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        /// <summary>
        /// Casts the link to MergeLinkRealizationInfo only when the base flag is set. Otherwise it
        /// defers to the src/dst/link choice of LinkFormatter.
        /// </summary>
        protected override Object GetObjectToResolve(LinkRealizationInfo link)
        {
            if (mbBase)
            {
                return ((MergeLinkRealizationInfo)link).BaseObject;
            }

            return base.GetObjectToResolve(link);
        }

        private void SetLinkedObject(string fieldname)
        {
            mbBase = fieldname.StartsWith("base");
            SetSourceOrDestination(fieldname);
        }

        /// <summary>
        /// Returns empty text for any side that is neither a changeset nor a revision, including a
        /// null side.
        /// </summary>
        private string BranchResolver(Object obj)
        {
            if (obj is ChangesetInfo)
                return mBrNameResolver.GetBranchName(((ChangesetInfo)obj).BranchId);

            if (obj is RevisionInfo)
                return mBrNameResolver.GetBranchName(((RevisionInfo)obj).BranchId);

            return string.Empty;
        }

        /// <summary>
        /// Example: a changeset whose branch resolves to /main and whose ChangesetIdResolver text
        /// is 12 gives "/main@12". A changeset with BranchId -1 is handled as a shelve and gives
        /// "sh:" followed by its shelve id. A side that is not a changeset gives an empty string.
        /// </summary>
        private string ContributorResolver(Object obj)
        {
            ChangesetInfo changesetInfo = obj as ChangesetInfo;
            if (changesetInfo == null)
                return string.Empty;

            if (changesetInfo.BranchId == -1)
                return
                    ("sh:" + ShelveFormatter.ShelveIdResolver(obj));

            return
                (BranchResolver(obj) + "@" + ChangesetFormatter.ChangesetIdResolver(obj));
        }

        private BranchNameResolver mBrNameResolver;
        private bool mbBase;
    }
}
