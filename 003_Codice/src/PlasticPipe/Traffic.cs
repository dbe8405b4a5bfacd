/*
 * Pairs a count of bytes sent with a count of bytes received.
 */
namespace PlasticPipe
{
    public struct Traffic
    {
        public long SentBytes;
        public long RecvBytes;

        public Traffic(long sent, long recv)
        {
            SentBytes = sent;
            RecvBytes = recv;
        }
    }
}
