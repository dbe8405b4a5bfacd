/*
 * Sends a CmServerCertificateException as its authentication message string followed by the
 * certificate info, which the InstallServerCertificateMessage helpers write and read. Deserialize
 * reads them in the same order and builds a new exception, passing the certificate first.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class CmServerCertificateExceptionSerializer
    {
        internal static void Serialize(
            CmServerCertificateException e,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(e.AuthExceptionMessage);
            InstallServerCertificateMessage.SerializePlasticCertInfo(e.Certificate, writer);
        }

        internal static CmServerCertificateException Deserialize(
            PlasticBinaryReader reader)
        {
            string authExceptionMessage = reader.ReadString();
            PlasticCertInfo certInfo = InstallServerCertificateMessage.DeserializePlasticCertInfo(reader);
            return new CmServerCertificateException(
                certInfo, authExceptionMessage);
        }
    }
}
