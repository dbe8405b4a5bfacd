/*
 * Turns a foreign reference name into a branch short name and a parent branch. GetValidBranchName
 * first reuses a branch already mapped to the reference. Otherwise it splits the name on '-' and
 * walks its levels: each level that resolves, either as a mapped reference prefix or as a branch
 * the finder returns, becomes the parent, while unresolved levels pile up into the short name.
 * NameInfo carries the result and rebuilds the full name as the parent name plus '/' plus the
 * short name.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitPlasticBranchNameResolver
    {
        public class NameInfo
        {
            public string GetFullName()
            {
                return GetFullBranchName(ParentBranch, ShortName);
            }

            public long ParentBranchId
            {
                // -1 stands for no parent, the same value the mainline check reads from
                // BranchInfo.ParentBranch.
                get { return ParentBranch == null ? -1 : ParentBranch.Id; }
            }

            public string ShortName = null;
            public BranchInfo ParentBranch = null;
        }

        public interface IBranchFinder
        {
            BranchInfo GetBranchInfo(string brFullName);
        }

        public static NameInfo GetValidBranchName(
            string refName,
            Dictionary<string, BranchInfo> referenceBranchMap,
            IBranchFinder brFinder)
        {
            NameInfo info = new NameInfo();

            BranchInfo brInfo;
            // A reference that is already mapped keeps its existing branch: the short name is the
            // text after the last '/', and the parent is looked up by the text before it.
            if (referenceBranchMap.TryGetValue(refName, out brInfo))
            {
                // a mainline
                if (brInfo.ParentBranch == -1)
                {
                    info.ShortName = GetShortBranchName(brInfo.Name);
                    return info;
                }
                else
                {
                    info.ShortName = GetShortBranchName(brInfo.Name);
                    // The finder result is stored as is, so ParentBranch stays null if the finder
                    // returns null.
                    info.ParentBranch = brFinder.GetBranchInfo(GetParentBranchName(brInfo.Name));
                    return info;
                }
            }
            
            string[] refNamePieces = refName.Split(BRANCH_HIERACHY_SEPARATOR); 
            // A name with no '-' has no hierarchy to resolve, so the whole escaped name becomes a
            // short name with no parent.
            if (refNamePieces.Length == 1)
            {
                info.ShortName = EscapeCharacters(refName);
                return info;
            }
                
            string possibleName = null;
            string notFurtherEscapedBranchNamePart = null;
            // possibleName grows by one level each turn and never resets, so map lookups test
            // cumulative prefixes, while the pending part holds only the levels added since the
            // last parent was found. Example: "feature-login-fix" with "feature" mapped: turn one
            // sets that parent, turn two asks the finder for parent name + "/login", and if that
            // returns null the short name ends as "login-fix". The last level is never tried as a
            // parent.
            for (int i = 0; i < refNamePieces.Length - 1; i++)
            {
                string refNameLevel = refNamePieces[i];
                possibleName = ConcatRefNameLevel(possibleName, refNameLevel);
                // Only a leading '-' gives an empty first level. Keeping it in the pending part
                // preserves the leading '-' in the short name unless a later parent clears it.
                if (possibleName == string.Empty)
                {
                    notFurtherEscapedBranchNamePart = ConcatRefNameLevel(
                        notFurtherEscapedBranchNamePart, refNameLevel);
                    continue;
                }

                if (referenceBranchMap.TryGetValue(possibleName, out brInfo))
                {
                    info.ParentBranch = brInfo;
                    notFurtherEscapedBranchNamePart = null;
                    continue;
                }
                
                notFurtherEscapedBranchNamePart = ConcatRefNameLevel(
                    notFurtherEscapedBranchNamePart, refNameLevel);
                // The finder is asked for the escaped pending levels under the current parent, or
                // under a bare '/' when no parent is set yet.
                brInfo = brFinder.GetBranchInfo(
                    GetFullBranchName(info.ParentBranch, 
                    EscapeCharacters(notFurtherEscapedBranchNamePart)));

                if (brInfo == null)
                    continue;

                info.ParentBranch = brInfo;
                notFurtherEscapedBranchNamePart = null;
                continue;
            }

            notFurtherEscapedBranchNamePart = ConcatRefNameLevel(
                notFurtherEscapedBranchNamePart, 
                refNamePieces[refNamePieces.Length - 1]);

            info.ShortName = EscapeCharacters(
                notFurtherEscapedBranchNamePart);
            
            return info;
        }

        static string GetShortBranchName(string fullName)
        {
            // With no '/', LastIndexOf gives -1 and the whole name is returned.
            int idx = fullName.LastIndexOf(BRANCH_SEPARATOR);
            return fullName.Substring(idx + 1);
        }

        static string GetParentBranchName(string fullName)
        {
            int idx = fullName.LastIndexOf(BRANCH_SEPARATOR);
            // Expects at least one '/'; "/main/task" gives "/main".
            return fullName.Substring(0, idx);
        }

        static string GetFullBranchName(BranchInfo parentBranch, string shortName)
        {
            if (parentBranch == null)
                return BRANCH_SEPARATOR + shortName;

            return parentBranch.Name + BRANCH_SEPARATOR + shortName;
        }

        static string ConcatRefNameLevel(string refName, string level)
        {
            if (refName == null)
                return level;

            return refName + BRANCH_HIERACHY_SEPARATOR + level;
        }

        /// <summary>
        /// Turns '@', '#' and the single quote into '-'. The split runs on the raw name, so these
        /// characters never start a new level.
        /// </summary>
        static string EscapeCharacters(string name)
        {
            return name
                .Replace('@', BRANCH_HIERACHY_SEPARATOR)
                .Replace('#', BRANCH_HIERACHY_SEPARATOR)
                .Replace('\'', BRANCH_HIERACHY_SEPARATOR);
        }

        const char BRANCH_HIERACHY_SEPARATOR = '-';
        const char BRANCH_SEPARATOR = '/';
    }
}
