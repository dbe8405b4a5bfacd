using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A changeset as an issue tracker extension receives it: with its items and, for a check-in
    /// that spans xlinks, the changesets created below it.
    /// </summary>
    public class PlasticChangeset
    {
        public Guid Guid;
        public long Id;
        public DateTime Date;
        public string Owner;
        public string Comment;
        public long PrevCsetId;
        public string Repository;
        public string RepositoryServer;
        public string Branch;
        public PlasticItem[] Items;
        public List<PlasticChangeset> Children = new List<PlasticChangeset>();
    }
}
