/*
 * Factory that opens a client connection to a server for a host pool, given a timeout and a
 * revocation flag.
 */
namespace PlasticPipe.Client
{
    public interface IConnectionCreator
    {
        IClientConnection CreateConnection(
            PlasticServer plasticServer,
            HostConnectionPool pool,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation);
    }
}
