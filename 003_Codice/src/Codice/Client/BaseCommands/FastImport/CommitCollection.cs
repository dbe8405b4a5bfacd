/*
 * Keeps commits in the order they are added and also indexes them by changeset mark, so a mark can
 * be looked up quickly and can be added only once.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;

namespace Codice.Client.BaseCommands.FastImport
{
    class CommitCollection
    {
        internal List<Commit> Commits { get { return mCommits; } }

        internal void AddCommit(Commit c)
        {
            // A duplicate mark throws before either collection changes, so the list and the
            // dictionary always hold the same commits.
            if (mCommitIds.ContainsKey(c.CsetMark))
            {
                throw new Exception(
                    string.Format("Commit {0} was already added", c.CsetMark));
            }

            mCommitIds.Add(c.CsetMark, c);
            mCommits.Add(c);
        }

        internal bool ContainsCommitWithGivenMark(int mark)
        {
            return mCommitIds.ContainsKey(mark);
        }

        List<Commit> mCommits = new List<Commit>();
        Dictionary<int, Commit> mCommitIds = new Dictionary<int, Commit>();
    }
}
