/*
 * Formats move records (MoveRealizationInfo) into text rows, one per move. The columns come from
 * the item id and from the source and destination directory revisions of the move. Branch ids are
 * turned into names through a BranchNameResolver created for the repository, changeset columns are
 * delegated to RevisionFormatter, and repository paths are mapped onto the workspace's client
 * path. After base.Resolve runs, each requested field name selects a resolver that reads one side
 * of the move.
 */
using System;
using System.Collections;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class MoveRealizationFormater : ObjectInRepFormatter
    {
        public MoveRealizationFormater(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
            // Without a workspace, paths are rooted at the bare platform separator. For example,
            // "/src/a.c" becomes "/src/a.c" on Unix or "\src\a.c" on Windows.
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
                    case "srcbranch":
                        ResolveAllFieldInstances(i, SrcBranchResolver);
                        break;
                    case "srcdirrevid":
                        ResolveAllFieldInstances(i, SrcDirRevResolver);
                        break;
                    case "srcchangeset":
                        ResolveAllFieldInstances(i, SrcChangesetResolver);
                        break;
                    case "dstbranch":
                        ResolveAllFieldInstances(i, DstBranchResolver);
                        break;
                    case "dstdirrevid":
                        ResolveAllFieldInstances(i, DstDirRevResolver);
                        break;
                    case "dstchangeset":
                        ResolveAllFieldInstances(i, DstChangesetResolver);
                        break;
                    // Two field names map to one resolver, so "srcpath" and "srcitem" give
                    // identical text. The same holds for the dst pair below.
                    case "srcpath":
                    case "srcitem":
                        ResolveAllFieldInstances(i, SrcPathResolver);
                        break;
                    case "dstpath":
                    case "dstitem":
                        ResolveAllFieldInstances(i, DstPathResolver);
                        break;
                    case "srccomment":
                        ResolveAllFieldInstances(i, SrcCommentResolver);
                        break;
                    case "dstcomment":
                        ResolveAllFieldInstances(i, DstCommentResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        private string ItemResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return info.ItemId.ToString();
        }

        /// <summary>
        /// Reads the directory revision the item was moved out of. SrcDirRev must be set, or the Id
        /// access throws NullReferenceException.
        /// </summary>
        private string SrcDirRevResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return info.SrcDirRev.Id.ToString();
        }

        private string DstDirRevResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return info.DstDirRev.Id.ToString();
        }

        private string SrcBranchResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return mBrNameResolver.GetBranchName(info.SrcDirRev.BranchId);
        }

        private string DstBranchResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return mBrNameResolver.GetBranchName(info.DstDirRev.BranchId);
        }

        /// <summary>
        /// This method is static because it needs no instance state. The changeset text is whatever
        /// RevisionFormatter produces for the source directory revision.
        /// </summary>
        static string SrcChangesetResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return RevisionFormatter.ChangesetResolver(info.SrcDirRev);
        }

        static string DstChangesetResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return RevisionFormatter.ChangesetResolver(info.DstDirRev);
        }

        private string SrcPathResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return PathResolver(info.SrcCmPath);
        }

        private string DstPathResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return PathResolver(info.DstCmPath);
        }

        /// <summary>
        /// Converts a repository path into a workspace path. Slashes become the platform separator,
        /// and the first character, the leading separator, is dropped so that Path.Combine does not
        /// treat the rest as rooted. Example: client path /home/u/wk and "/src/a.c" give
        /// /home/u/wk/src/a.c. A null or empty path gives an empty string.
        /// </summary>
        private string PathResolver(string cmPath)
        {
            if (cmPath == null || cmPath == string.Empty)
            {
                return string.Empty;
            }
            return Path.Combine(mClientPath,
                cmPath.Replace('/', Path.DirectorySeparatorChar).Substring(1));
        }

        /// <summary>
        /// Comments are taken from the directory revisions, not from the moved item.
        /// </summary>
        private string SrcCommentResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return info.SrcDirRev.Comment;
        }

        private string DstCommentResolver(Object obj)
        {
            MoveRealizationInfo info = (MoveRealizationInfo)obj;
            return info.DstDirRev.Comment;
        }

        /// <summary>
        /// Root for the paths built by PathResolver, set once in the constructor.
        /// </summary>
        private string mClientPath;
        private BranchNameResolver mBrNameResolver;
    }
}
