// STAND-IN: the repository calls of the stand-in repository server (stubs/RepositoryServer):
// create, list, rename, delete and look up repositories, check the connection.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class RepositoryHandler
    {
        public bool CheckRepositoryExists(
            uint orgId, string repositoryName, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.FindRepository(repositoryName) != null;
        }

        public RepositoryInfo CreateRepository(
            uint orgId, string repositoryName, RepositoryType type,
            SEID author, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                CheckNameIsFree(repositoryName);
                return mStore.CreateRepository(
                    repositoryName, type, new SEID(user.Data, false)).Info;
            }
        }

        public void DeleteRepository(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
                mStore.DeleteRepository(mStore.GetRepository(repId));
        }

        public void RenameRepository(
            uint orgId, RepId repId, string newName, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                CheckNameIsFree(newName);
                rep.Info.Name = newName;
            }
        }

        public RepositoryInfo[] GetRepositoryList(
            uint orgId, RepositoryType type, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<RepositoryInfo> result = new List<RepositoryInfo>();
                foreach (RepositoryData rep in mStore.GetRepositories())
                {
                    if (rep.Info.Type == type)
                        result.Add(rep.Info);
                }
                return result.ToArray();
            }
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Info;
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, string name, SEID user, string clientMachine)
        {
            lock (mStore)
                return Found(mStore.FindRepository(name), name);
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, Guid guid, SEID user, string clientMachine)
        {
            lock (mStore)
                return Found(mStore.FindRepository(guid), guid.ToString());
        }

        public SEIDWorkingMode GetWorkingMode(uint orgId, SEID user, string clientMachine)
        {
            // This stub always reports user/password mode. The real server reports the working
            // mode it is configured with.
            return SEIDWorkingMode.UPWorkingMode;
        }

        // The call got here, so its credentials passed AuthPerCall.
        public bool CheckConnection(uint orgId, SEID user, string clientMachine)
        {
            return true;
        }

        public bool CheckConnection(uint orgId, string repName, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.FindRepository(repName) != null;
        }

        void CheckNameIsFree(string name)
        {
            if (mStore.FindRepository(name) != null)
                throw new CmException("REP_ALREADY_EXISTS", name, mStore.ServerName);
        }

        static RepositoryInfo Found(RepositoryData rep, string name)
        {
            if (rep == null)
                throw new CmException("REP_NOT_FOUND", name);
            return rep.Info;
        }
    }
}
