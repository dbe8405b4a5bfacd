/*
 * Server-level queries and administrative actions: instance id, UTC timestamp, license data and
 * license update, encryption and certificate setup, an admin command that returns a string, the
 * web admin address and a custom client message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Retrieves server information
    /// </summary>
    public interface IInfoHandler
    {
        object GetServerInstanceId();
        long GetUtcTimestamp();

        /// <summary>
        /// The benchmark pair returns a packet of a requested size in megabytes for download and
        /// accepts one for upload.
        /// </summary>
        DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes);
        void NetworkBenchmarkUpload(DataPacket dataPacket);

        LicenseData GetLicenseData();
        void UpdateLicense(byte[] licenseData);
        void SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password);
        void InstallServerCertificate(
            PlasticCertInfo cert, bool addToStore);

        string ExecuteAdminCommand(string command);

        WebadminAddress GetWebadminPortAndProtocol();

        string GetCustomClientMessage();
    }
}
