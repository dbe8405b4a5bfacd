/*
 * Adapts a UdtSocket to the Stream API by passing reads and writes, blocking or asynchronous,
 * straight to the socket's receive and send calls. It can be read and written but not seeked, so
 * Length, Position, Seek and SetLength all throw NotSupportedException.
 */
namespace PlasticPipe.Udt
{
    using System;
    using System.IO;

    public class UdtNetworkStream : Stream
    {
        public UdtNetworkStream(UdtSocket socket)
        {
            mSocket = socket;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing to do: each Write goes directly to the socket, so this class holds no pending
        /// data of its own.
        /// </summary>
        public override void Flush()
        {
        }

        public override IAsyncResult BeginRead(
            byte[] buffer, 
            int offset, 
            int count, 
            AsyncCallback callback, 
            object state)
        {
            // The asynchronous calls return the socket's own IAsyncResult, so EndRead and EndWrite
            // must be given that same object back.
            return mSocket.BeginReceive(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return mSocket.EndReceive(asyncResult);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return mSocket.Receive(buffer, offset, count);
        }

        public override IAsyncResult BeginWrite(
            byte[] buffer, 
            int offset, 
            int count, 
            AsyncCallback callback, 
            object state)
        {
            return mSocket.BeginSend(buffer, offset, count, callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            mSocket.EndSend(asyncResult);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mSocket.Send(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        readonly UdtSocket mSocket;
    }
}
