// STAND-IN: the repository server's InfoHandler (IServerInfoHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class InfoHandler : IServerInfoHandler
    {
        public InfoHandler(Store store)
        {
            mStore = store;
        }

        /// <summary>
        /// Every call in this file fails with NotSupportedException, unlike the real server, which
        /// answers these calls.
        /// </summary>
        public object GetServerInstanceId(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetServerInstanceId");
        }

        public long GetUtcTimestamp(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetUtcTimestamp");
        }

        public void UpdateLicense(
            uint orgId,
            byte[] licenseData,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateLicense");
        }

        public void SetServerEncryption(
            uint orgId,
            string server,
            Codice.CM.Common.EnumCompressionType encryption,
            string password,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetServerEncryption");
        }

        public void InstallServerCertificate(
            uint orgId,
            Codice.CM.Common.PlasticCertInfo cert,
            bool addToStore,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("InstallServerCertificate");
        }

        public Codice.CM.Common.WebadminAddress GetWebadminPortAndProtocol(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetWebadminPortAndProtocol");
        }

        public string GetCustomClientMessage(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetCustomClientMessage");
        }

        readonly Store mStore;
    }
}
