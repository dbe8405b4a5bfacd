/*
 * Holds an organization's server endpoints, version and encryption flag, plus an error block
 * carrying a code and a message.
 */
using System;

namespace Codice.CM.Common.WebApi.Responses
{
    public class CloudOrganizationRegionResponse
    {
        public class ErrorFields
        {
            public string ErrorCode;
            public string Message;
        }

        public string Organization;
        public string Server;
        public string WebServer;
        public int Version;
        public bool IsEncrypted;

        public ErrorFields Error;
    }
}
