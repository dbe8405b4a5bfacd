/*
 * Exercises the local transaction channel from end to end. A TransactionServer listening under one
 * handshake name posts each new incoming transaction to a BufferBlock. A client created on the
 * server's port sends a command whose task stays pending until the server side answers through the
 * request's Tx. The second test starts a server that expects another handshake name, and the
 * client's connection attempt fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using VcsTray.Vfs.AlnoVex.Logging;
using VcsTray.Vfs.AlnoVex.Shared;
using Virtualization.Config;
using Virtualization.Services;
using Xunit;

namespace Codice.Tests.Tray
{
    public class LocalServiceTransportTests
    {
        [Fact]
        public async Task ClientCommandReachesTheServerAndEndsWithItsReply()
        {
            // The server posts each accepted transaction here, and the test reads it back to play
            // the server side of the exchange.
            BufferBlock<NewTransactionRequest> requests = new BufferBlock<NewTransactionRequest>();

            using (TransactionServer server = new TransactionServer(
                NullLogger.Instance, HandshakeCodes.kVirtualHandshakeName, requests))
            using (VirtualClient client = VirtualTx.CreateConnection(server.Port))
            {
                // Not awaited yet: the task stays pending until the server side sends its
                // completion, so awaiting here would wait for a reply nobody sends.
                Task<bool> sent = client.SendMessageLogOutputAsync(
                    new Service_Status { Target = "c:/wk", Recursive = true },
                    null, CancellationToken.None);

                // The ten-second timeout makes a lost request fail the test instead of hanging it.
                NewTransactionRequest request = await requests.ReceiveAsync(TimeSpan.FromSeconds(10));
                Service_Status status = request.FirstMessage.Unpack<Service_Status>();
                Assert.Equal("c:/wk", status.Target);
                Assert.True(status.Recursive);

                // A log line goes first and the completion message after it; the completion is
                // what ends the client's pending send.
                await request.Tx.SendAsync(new Command_TransactionLog { Message = "line" }, true);
                await request.Tx.SendAsync(new Command_TransactionComplete());

                Assert.True(await sent);
            }
        }

        [Fact]
        public void ClientWithAnotherHandshakeIsRefused()
        {
            using (TransactionServer server = new TransactionServer(
                NullLogger.Instance, HandshakeCodes.kAcceleratorHandshakeName,
                new BufferBlock<NewTransactionRequest>()))
            {
                // The handshake failure comes wrapped, so only the inner exception's type is
                // checked.
                AggregateException ex = Assert.Throws<AggregateException>(
                    () => VirtualTx.CreateConnection(server.Port));
                Assert.IsType<HandshakeException>(ex.InnerException);
            }
        }
    }
}
