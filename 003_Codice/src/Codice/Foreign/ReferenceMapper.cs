/*
 * Maps Git refs to the branch names used on the synchronized side and records which name each
 * commit belongs to. The constructor derives a name for every head and tag once. Later,
 * MapCommitToReference stores commit-to-name pairs, and GetReference returns them by SHA. The
 * mapper also remembers which commits a head points at directly.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class ReferenceMapper
    {
        internal ReferenceMapper(List<PktRef> heads, List<PktRef> tags)
        {
            BuildReferencesMapping(heads, tags);
        }

        /// <summary>
        /// Null when no commit with this SHA has been mapped.
        /// </summary>
        internal string GetReference(string sha)
        {
            if (mCommitReferenceMapping.TryGetValue(sha, out string headName))
                return headName;

            return null;
        }

        /// <summary>
        /// The ref must be one given to the constructor; an unknown name makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        internal void MapCommitToReference(GitObject commit, PktRef reference)
        {
            MapCommitToReference(commit, mReferenceNameMapping[reference.Name]);
        }

        /// <summary>
        /// A later mapping for the same SHA replaces the earlier one.
        /// </summary>
        internal void MapCommitToReference(GitObject commit, string refName)
        {
            mCommitReferenceMapping[commit.Sha] = refName;
        }

        internal bool IsCommitReferencedByHead(GitObject commit)
        {
            if (commit == null) return false;

            return mCommitsReferencedByHead.ContainsKey(commit.Sha);
        }
        public static string GetHeadName(string refspec) {
            return GetRefName(refspec, GitConstants.GIT_REFS_HEADS);
        }

        public static string GetTagName(string refspec) {
            return GetRefName(refspec, GitConstants.GIT_REFS_TAGS);
        }

        /// <summary>
        /// Matches on the text after a slash, so with main both refs/heads/main and
        /// refs/heads/team/main match.
        /// </summary>
        internal static bool IsMainBranch(string refspec, string gitMainBranchName)
        {
            return refspec.EndsWith(GitConstants.PATH_SEPARATOR + gitMainBranchName);
        }

        /// <summary>
        /// When the prefix matches, the rest is returned as is, slashes included; otherwise the
        /// whole refspec is cleaned, so HEAD stays HEAD and a/b becomes a-b.
        /// </summary>
        internal static string GetRefNameFromSpec(string refspec, string preffix)
        {
            if (!refspec.StartsWith(preffix))
                return GetCleanRefname(refspec);

            return refspec.Substring(preffix.Length);
        }

        // Both tags and heads are transformed to remove the path.
        // e.g. refs/heads/OptChange becomes OptChange
        static string GetRefName(
            string refspec,
            string preffix)
        {
            string refName = GetRefNameFromSpec(refspec, preffix);
            return GetCleanRefname(refName);
        }

        /// <summary>
        /// Heads keep their cleaned names. Each tag gets the tag- prefix, repeated while the result
        /// equals a head name: tag v1 becomes tag-v1, or tag-tag-v1 if a head is named tag-v1.
        /// Dictionary.Add throws if the same ref name appears twice.
        /// </summary>
        void BuildReferencesMapping(List<PktRef> heads, List<PktRef> tags)
        {
            Dictionary<string, object> usedHeadNames = new Dictionary<string, object>();

            foreach (PktRef head in heads)
            {
                // Used as a set; only the keys matter.
                mCommitsReferencedByHead[head.Id.Sha] = null;

                string headName = GetHeadName(head.Name);

                if (!usedHeadNames.ContainsKey(headName))
                    usedHeadNames.Add(headName, null);

                mReferenceNameMapping.Add(head.Name, headName);
            }

            foreach (PktRef tag in tags)
            {
                string tagName = GetTagName(tag.Name);

                do {
                    tagName = ForeignConstants.TAG_BRANCH_PREFFIX + tagName;
                } while (usedHeadNames.ContainsKey(tagName));

                mReferenceNameMapping.Add(tag.Name, tagName);
            }
        }

        /// <summary>
        /// Example: feature/x^{} becomes feature-x^{} and then feature-x.
        /// </summary>
        static string GetCleanRefname(string refname)
        {
            // Since the / is not a valid character to find the serverpath
            // let's make sure we have a proper name for this refspec:

            refname = refname.Replace(GitConstants.PATH_SEPARATOR_CHAR, '-');

            if (!refname.EndsWith(GitConstants.TAG_TRAILING_CHARS))
                return refname;

            return refname.Substring(0, refname.Length - GitConstants.TAG_TRAILING_CHARS.Length);
        }

        readonly Dictionary<string, object> mCommitsReferencedByHead =
            new Dictionary<string, object>();

        readonly Dictionary<string, string> mCommitReferenceMapping =
            new Dictionary<string, string>();

        readonly Dictionary<string, string> mReferenceNameMapping =
            new Dictionary<string, string>();
    }
}
