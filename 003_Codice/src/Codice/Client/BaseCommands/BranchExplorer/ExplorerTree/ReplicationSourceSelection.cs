/*
 * Holds the repository specs selected as sources for the branch explorer, in two places. One is a
 * global set seeded with the local repository's spec. The other is a list of per-branch entries,
 * each pairing a branch guid with its own set of specs. Every set is a dictionary keyed by
 * RepositorySpec.ToString(), so specs with the same string count as one, adding one twice changes
 * nothing, and removing a missing one is ignored. GetDataSourceServers merges the global set with
 * every branch's specs into a new list, without changing the stored state.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    public class ReplicationSourceSelection
    {
        /// <summary>
        /// Pairs one branch guid with its own set of specs, keyed by ToString like the outer set.
        /// </summary>
        public class VisibleRemoteBranch
        {
            internal VisibleRemoteBranch(Guid brId)
            {
                mBranchGuid = brId;
                mReplicationSources = new Dictionary<string,RepositorySpec>();
            }

            internal void AddReplicationSource(RepositorySpec source)
            {
                if (mReplicationSources.ContainsKey(source.ToString()))
                    return;
                mReplicationSources.Add(source.ToString(), source);
            }

            internal Guid BranchGuid
            {
                get { return mBranchGuid; }
            } 

            /// <summary>
            /// Merges this branch's specs into target. When keys collide, the entry already in
            /// target is kept.
            /// </summary>
            internal void AddToDictionary(Dictionary<string, RepositorySpec> target)
            {
                foreach(RepositorySpec spec in mReplicationSources.Values)
                {
                    if (target.ContainsKey(spec.ToString()))
                        continue;
                    target.Add(spec.ToString(), spec);
                }
            }

            internal void Remove(RepositorySpec spec)
            {
                mReplicationSources.Remove(spec.ToString());
            }

            internal bool ContainsReplicationSource(RepositorySpec source)
            {
                return mReplicationSources.ContainsKey(source.ToString());
            }

            Guid mBranchGuid;
            Dictionary<string, RepositorySpec> mReplicationSources;
        }

        public ReplicationSourceSelection(RepositoryInfo localRepInfo)
        {
            mRepositoryInfo = localRepInfo;
            mReplicationSources = new Dictionary<string, RepositorySpec>();
            mVisibleRemoteBranches = new List<VisibleRemoteBranch>();
            Initialize();
        }

        /// <summary>
        /// Clears both collections and re-adds the local spec, so after any call the global set
        /// holds exactly that one entry and there are no branch entries. Derived classes can call
        /// it to reset the selection.
        /// </summary>
        protected void Initialize()
        {
            mReplicationSources.Clear();
            mVisibleRemoteBranches.Clear();
            mReplicationSources.Add(
                mRepositoryInfo.GetRepSpec().ToString(),
                mRepositoryInfo.GetRepSpec());
        }

        /// <summary>
        /// Compares name and server directly against the local repository info with ordinal string
        /// equality, rather than through the ToString key the dictionaries use.
        /// </summary>
        public bool IsLocalReplicationSource(RepositorySpec replSource)
        {
            return replSource.Name == mRepositoryInfo.Name &&
                replSource.Server == mRepositoryInfo.Server;
        }

        public RepositoryInfo LocalReplicationSource
        {
            get { return mRepositoryInfo; }
        }

        public void AddReplicationSource(RepositorySpec source)
        {
            if (mReplicationSources.ContainsKey(source.ToString()))
                return;
            mReplicationSources.Add(source.ToString(), source);
        }

        public bool Contains(RepositorySpec source)
        {
            return mReplicationSources.ContainsKey(source.ToString());
        }

        /// <summary>
        /// Returns false when the branch guid was never added through AddVisibleBranch.
        /// </summary>
        public bool BranchContainsReplicationSource(Guid brGuid, RepositorySpec source)
        {
            VisibleRemoteBranch visibleBranch = GetVisibleRemoteBranch(brGuid);
            if (visibleBranch == null)
                return false;

            return visibleBranch.ContainsReplicationSource(source);
        }
        
        /// <summary>
        /// Creates the branch entry on first use, found by a linear search on the guid, and then
        /// adds the spec to that branch's own set only.
        /// </summary>
        public void AddVisibleBranch(Guid brGuid, RepositorySpec source)
        {
            VisibleRemoteBranch visibleBranch = GetVisibleRemoteBranch(brGuid);

            if (visibleBranch == null)
            {
                visibleBranch = new VisibleRemoteBranch(brGuid);
                mVisibleRemoteBranches.Add(visibleBranch);
            }

            visibleBranch.AddReplicationSource(source);
        }

        /// <summary>
        /// Removes only the spec. The branch entry stays in the list even when its set becomes
        /// empty.
        /// </summary>
        public void RemoveVisibleBranch(Guid brGuid, RepositorySpec source)
        {
            VisibleRemoteBranch visibleBranch = GetVisibleRemoteBranch(brGuid);
            if (visibleBranch == null)
                return;
            visibleBranch.Remove(source);
        }

        /// <summary>
        /// Can remove the local spec that Initialize added; nothing adds it back until Initialize
        /// runs again.
        /// </summary>
        public void Remove(RepositorySpec source)
        {
            mReplicationSources.Remove(source.ToString());
        }

        /// <summary>
        /// Returns the live list, so changes made by callers affect this selection.
        /// </summary>
        public List<VisibleRemoteBranch> VisibleRemoteBranches
        {
            get { return mVisibleRemoteBranches; }
        }

        /// <summary>
        /// Copies the global set, then adds each branch's specs whose key is not present yet. For
        /// example, a global set {local} with branch A {r1} and branch B {r1, r2} gives local, r1
        /// and r2 once each. The order follows dictionary enumeration.
        /// </summary>
        public List<RepositorySpec> GetDataSourceServers()
        {
            Dictionary<string, RepositorySpec> allReplicationSources =
                new Dictionary<string, RepositorySpec>(mReplicationSources);
            foreach (VisibleRemoteBranch visibleBranch in mVisibleRemoteBranches)
            {
                visibleBranch.AddToDictionary(allReplicationSources);
            }
            return new List<RepositorySpec>(allReplicationSources.Values);
        }

        /// <summary>
        /// Scans the list linearly, returns the first entry with a matching guid, and returns null
        /// when there is none.
        /// </summary>
        VisibleRemoteBranch GetVisibleRemoteBranch(Guid guid)
        {
            foreach (VisibleRemoteBranch visibleBranch in mVisibleRemoteBranches)
            {
                if (guid == visibleBranch.BranchGuid)
                    return visibleBranch;
            }
            return null;
        }

        List<VisibleRemoteBranch> mVisibleRemoteBranches;
        Dictionary<string, RepositorySpec> mReplicationSources;
        RepositoryInfo mRepositoryInfo;
    }
}
