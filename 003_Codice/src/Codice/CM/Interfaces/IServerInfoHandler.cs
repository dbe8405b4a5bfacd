/*
 * Declares server-wide calls that name no repository: instance id and UTC timestamp, a network
 * benchmark, license read and update, encryption and certificate setup, admin commands, the
 * webadmin address and a custom client message. Each call takes orgId, the caller's SEID and
 * clientMachine, and none of them takes a trId.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IServerInfoHandler
    {
        /// <summary>
        /// Returns a plain object, so a caller must know the concrete type before using the id.
        /// </summary>
        object GetServerInstanceId(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        long GetUtcTimestamp(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Download asks for a DataPacket sized by packetSizeInMBytes, and Upload sends a
        /// DataPacket the other way.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket NetworkBenchmarkDownload(
            uint orgId,
            int packetSizeInMBytes,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void NetworkBenchmarkUpload(
            uint orgId,
            Codice.CM.Common.Serialization.DataPacket dataPacket,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.LicenseData GetLicenseData(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the license as raw bytes, while GetLicenseData returns a LicenseData object.
        /// </summary>
        void UpdateLicense(
            uint orgId,
            byte[] licenseData,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void SetServerEncryption(
            uint orgId,
            string server,
            Codice.CM.Common.EnumCompressionType encryption,
            string password,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void InstallServerCertificate(
            uint orgId,
            Codice.CM.Common.PlasticCertInfo cert,
            bool addToStore,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the command as one string and answers with one string.
        /// </summary>
        String ExecuteAdminCommand(
            uint orgId,
            string command,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.WebadminAddress GetWebadminPortAndProtocol(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        string GetCustomClientMessage(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);
    }
}
