/*
 * Wraps a server string as an ObjectSpec. The private constructor and private setter leave
 * BuildFromResolvedServer as the only way to create one, and ToString returns the stored server
 * unchanged.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepositoryServerSpec : ObjectSpec
    {
        public string Server { get; private set; }

        RepositoryServerSpec()
        {
        }

        public static RepositoryServerSpec BuildFromResolvedServer(string server)
        {
            RepositoryServerSpec spec = new RepositoryServerSpec();
            spec.Server = server;
            return spec;
        }

        public override string ToString()
        {
            return Server;
        }
    }
}
