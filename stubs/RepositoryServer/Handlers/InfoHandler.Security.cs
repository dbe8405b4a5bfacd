// STAND-IN: the administration calls of the stand-in repository server (stubs/RepositoryServer)
// on the info handler: the network benchmark of cm iostats (a packet of the asked size down, any
// packet up), the admin commands it knows (readonly enter | leave | status), and the licence
// data, which the licence server stand-in always refuses.
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Stubs.RepositoryServer
{
    partial class InfoHandler
    {
        public DataPacket NetworkBenchmarkDownload(
            uint orgId, int packetSizeInMBytes, SEID user, string clientMachine)
        {
            return DataPacket.GetIOStatsDataPacket(packetSizeInMBytes);
        }

        // The stub releases the packet once the call returns.
        public void NetworkBenchmarkUpload(
            uint orgId, DataPacket dataPacket, SEID user, string clientMachine)
        {
        }

        public LicenseData GetLicenseData(uint orgId, SEID user, string clientMachine)
        {
            throw new CmException("LICENSE_NOT_FOUND");
        }

        public string ExecuteAdminCommand(
            uint orgId, string command, SEID user, string clientMachine)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2 || words[0] != "readonly")
                throw new CmException("ADMIN_COMMAND_NOT_VALID", command);

            lock (mStore)
            {
                switch (words[1])
                {
                    case "enter":
                        mStore.IsReadonly = true;
                        return string.Empty;
                    case "leave":
                        mStore.IsReadonly = false;
                        return string.Empty;
                    case "status":
                        return mStore.IsReadonly
                            ? "The server is in read-only mode."
                            : "The server is not in read-only mode.";
                }
            }
            throw new CmException("ADMIN_CMD_READONLY_INVALID_ACTION", words[1]);
        }
    }
}
