/*
 * Initialize fills the transaction, machine, organization, security context, credentials, version
 * string, full version and import author at once. Organization, MachineName, Version and
 * FullVersion have no setter here, so through this interface only Initialize sets them.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICmCallContextMessage : INetworkMessage
    {
        void SetVersion(byte version);

        void Initialize(
            System.Guid currentTransaction, string machineName, string organization,
            CmCallContext.SecurityContext securityCtx, Credentials userCredentials,
            string version, short fullVersion, string importAuthor);

        System.Guid CurrentTransaction { get; set; }

        CmCallContext.SecurityContext SecurityCtx { get; set; }

        Credentials UserCredentials { get; set; }

        string ImportAuthor { get; set; }

        string Organization { get; }

        string MachineName { get; }

        string Version { get; }

        short FullVersion { get; }
    }
}
