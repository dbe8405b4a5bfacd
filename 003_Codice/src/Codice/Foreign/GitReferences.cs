/*
 * Supplies the remote's branch and tag refs after dropping refs whose names would collide once
 * slashes become dashes. RefsRetriever fetches the raw refs over its own connection. GetHeads and
 * GetTags each filter once and return the cached list on every later call. Initialize connects and
 * Dispose disconnects through the same retriever.
 */
using System.Collections.Generic;

using LibGit2Sharp;
using LibGit2Sharp.Core;
using Remote = LibGit2Sharp.RemoteConnection;

namespace Codice.Foreign
{
    internal class GitReferences
    {
        internal Remote GitRemote { get { return mRefsRetriever.GitRemote; } }

        internal GitReferences(
            string serverUri, string user, string password)
        {
            mRefsRetriever = new RefsRetriever(serverUri, user, password);
        }

        internal void Initialize()
        {
            mRefsRetriever.ConnectRemote();
        }

        internal List<PktRef> GetHeads()
        {
            if (mHeads != null) return mHeads;

            mHeads = mRefsRetriever.GetHeads();
            mHeads = FilterRefsBasedOnFinalName(mHeads, true);

            return mHeads;
        }

        internal List<PktRef> GetTags()
        {
            if (mTags != null) return mTags;

            mTags = mRefsRetriever.GetTags();
            mTags = FilterRefsBasedOnFinalName(mTags, false);

            return mTags;
        }

        internal void Dispose()
        {
            mRefsRetriever.DisconnectRemote();
        }

        /// <summary>
        /// Works in two passes. Refs whose short name has no slash are accepted and their names
        /// recorded; refs with a slash are accepted afterwards only if their cleaned name is not
        /// already taken. Example: refs/heads/a-b and refs/heads/a/b both clean to a-b, so the
        /// first is kept and the second dropped. Accepted slash refs come after all the others in
        /// the result. Refs without the expected prefix are cleaned by GetRefNameFromSpec, so they
        /// contain no slash and always land in the first group.
        /// </summary>
        List<PktRef> FilterRefsBasedOnFinalName(
            List<PktRef> refs, bool bIsBranch)
        {
            Dictionary<string, PktRef> paths = new Dictionary<string, PktRef>();

            // first we assume that every reference is legal
            // if some branch doesn't meet our requirements,
            // then we add it to ambiguedReferences
            List<PktRef> legalReferences = new List<PktRef>();
            List<PktRef> ambiguedReferences = new List<PktRef>();

            string refPreffix = bIsBranch ? GitConstants.GIT_REFS_HEADS : GitConstants.GIT_REFS_TAGS;

            foreach (PktRef reference in refs)
            {
                string refName = ReferenceMapper.GetRefNameFromSpec(
                    reference.Name, refPreffix);

                if (IsTransformableRefName(refName)) {
                    ambiguedReferences.Add(reference);
                    continue;
                }

                // add this so we can compare if some ambiguedReferences already has a
                // branch with the same name
                paths[refName] = reference;

                // Important, if two tags share the same commit
                // (actually, the same tag), current approach: 
                // add both to legal refs list    
                legalReferences.Add(reference);
            }

            if (ambiguedReferences.Count == 0)
                return legalReferences;

            foreach (PktRef reference in ambiguedReferences)
            {
                string referenceName = bIsBranch ? 
                    ReferenceMapper.GetHeadName(reference.Name) : ReferenceMapper.GetTagName(reference.Name);

                if (paths.ContainsKey(referenceName)) {
                    continue;
                }

                legalReferences.Add(reference);
            }
            return legalReferences;
        }

        /// <summary>
        /// Tests the name after the prefix; a slash means the name changes when it is cleaned.
        /// </summary>
        bool IsTransformableRefName(string refName) {
            return refName.Contains(GitConstants.PATH_SEPARATOR);
        }

        RefsRetriever mRefsRetriever;

        List<PktRef> mHeads;
        List<PktRef> mTags;
    }
}
