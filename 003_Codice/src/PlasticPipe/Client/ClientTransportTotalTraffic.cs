/*
 * Accumulates the bytes sent and received across calls, each made on one connection. BeginCall
 * snapshots the connection's counters, EndCall adds the difference, and GetTotal also counts a
 * call still in progress.
 */
using PlasticPipe.PlasticProtocol.Messages;

using PlasticPipe.Client;

namespace PlasticPipe.Client
{
    public class ClientTransportTotalTraffic
    {
        public Traffic BeginCall(IClientConnection connection)
        {
            lock (mLock)
            {
                // Only one call is tracked as current; a second BeginCall before EndCall replaces
                // it.
                mCurrentConnection = connection;

                Traffic currentConnStart = new Traffic(
                    connection.GetSentBytes(), connection.GetRecvBytes());

                mCurrentConnStartTraffic = currentConnStart;

                return currentConnStart;
            }
        }

        public void EndCall(IClientConnection conn, Traffic start)
        {
            lock (mLock)
            {
                mTotalTraffic.RecvBytes += conn.GetRecvBytes() - start.RecvBytes;
                mTotalTraffic.SentBytes += conn.GetSentBytes() - start.SentBytes;
                mCurrentConnection = null;
            }
        }

        public Traffic GetTotal()
        {
            lock (mLock)
            {
                if (mCurrentConnection == null)
                    return mTotalTraffic;

                // Example: the stored sent total is 100, the call began with the connection at
                // 500, and the connection is now at 620, so the sent total reported is 220.
                return new Traffic(
                    mTotalTraffic.SentBytes + mCurrentConnection.GetSentBytes() - mCurrentConnStartTraffic.SentBytes,
                    mTotalTraffic.RecvBytes + mCurrentConnection.GetRecvBytes() - mCurrentConnStartTraffic.RecvBytes);
            }
        }

        IClientConnection mCurrentConnection;
        Traffic mCurrentConnStartTraffic = new Traffic();
        Traffic mTotalTraffic = new Traffic();

        object mLock = new object();
    }
}
