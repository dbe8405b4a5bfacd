// STAND-IN: the data of the stand-in repository server (stubs/RepositoryServer), all in memory.
// This file holds the core: the users the server was started with and the repositories. Each
// area keeps its own data in its own partial file (Store.<Area>.cs, RepositoryData.<Area>.cs).
// Handlers take `lock (store)` around each call's work.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        public Store(IDictionary<string, string> usersAndPasswords)
        {
            Users = usersAndPasswords;
        }

        // user name -> clear password; AuthPerCall checks each call against it.
        public readonly IDictionary<string, string> Users;

        // host:port, as errors name the server.
        public string ServerName;

        public RepositoryData CreateRepository(string name, RepositoryType type, SEID owner)
        {
            RepositoryData rep = new RepositoryData(
                RepositoryInfo.CreateRepositoryInfoFromNetwork(
                    new RepId(mNextRepId++), name, null, Guid.NewGuid(), type, owner));
            mRepositories.Add(rep);
            return rep;
        }

        public void DeleteRepository(RepositoryData rep)
        {
            mRepositories.Remove(rep);
        }

        public List<RepositoryData> GetRepositories()
        {
            return new List<RepositoryData>(mRepositories);
        }

        public RepositoryData FindRepository(string name)
        {
            return mRepositories.Find(r => r.Info.Name == name);
        }

        public RepositoryData FindRepository(RepId repId)
        {
            return mRepositories.Find(r => r.Info.Id.Equals(repId));
        }

        public RepositoryData FindRepository(Guid guid)
        {
            return mRepositories.Find(r => r.Info.GUID == guid);
        }

        // The repository, or the code's own REP_NOT_FOUND error.
        public RepositoryData GetRepository(RepId repId)
        {
            RepositoryData rep = FindRepository(repId);
            if (rep == null)
                throw new CmException("REP_NOT_FOUND", repId.ToString());
            return rep;
        }

        readonly List<RepositoryData> mRepositories = new List<RepositoryData>();
        uint mNextRepId = 1;
    }
}
