/*
 * Runs the client half of a connection handshake: the client writes a capabilities message, then
 * answers server commands until the server sends a byte that NegotiationCommand.IsDone accepts,
 * then sends its own commands ending in a byte carrying the finish flag. Negotiate and
 * NegotiateStartSsl both use NegotiateServerCommands and NegotiateClientCommands; the SSL variant
 * wraps the stream in SSL before the server loop and afterwards settles the protocol version
 * explicitly. The connection's stacked stream and its ProtocolVersion are changed along the way,
 * so each later read or write goes through whatever SSL or LZ4 layers were added. Two static flags
 * change the flow for tests.
 */
using System;
using System.IO;

using PlasticPipe.Client;
using static PlasticPipe.PlasticProtocol.Client.ClientTransport;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Lz4;
using Codice.LogWrapper;
using PlasticPipe.PlasticProtocol;
using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;


namespace PlasticPipe.PlasticProtocol.Client
{
    public static class CapabilityNegotiation
    {
        public static void Negotiate(
            InUseConnections inUseConnections,
            PlasticServer server,
            IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            // In skip mode only the capabilities message is written, with no flush and no wait for
            // a server reply, so the caller continues on the raw stream.
            if (SkipNegotiationForNUnitTests)
            {
                ClientCapabilitiesMessage msgSkip = ClientCapabilitiesMessage.CreateForClient.Create(
                    conn.ProtocolVersion,
                    ClientCapabilitiesMessage.BasicClientCapabilities.SkipNegotiation,
                    ClientCapabilitiesMessage.ZipOptions.None);

                msgSkip.Write(conn.GetWriter());
                return;
            }

            // LZ4 is offered only when a buffer pool exists, because the pool is what
            // PlasticLz4Stream is built with if the server later asks to start LZ4.
            ClientCapabilitiesMessage.ZipOptions zipOptions = ClientCapabilitiesMessage.ZipOptions.None;
            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            ClientCapabilitiesMessage clientCapsMsg = ClientCapabilitiesMessage.CreateForClient.Create(
                conn.ProtocolVersion,
                ClientCapabilitiesMessage.BasicClientCapabilities.None,
                zipOptions);

            clientCapsMsg.Write(conn.GetWriter());
            // The flush must come before the server loop: the server answers only after receiving
            // the capabilities, so an unflushed message would leave the first ReadByte waiting.
            conn.GetWriter().Flush();

            NegotiateServerCommands(inUseConnections, server, conn, lz4BufferPool, bCheckCertificateRevocation);
            NegotiateClientCommands(server, bRetryWriteMethod, conn.GetReader(), conn.GetWriter());

            // NegotiateClientCommands writes its closing finish byte without flushing, so that
            // byte stays buffered in the writer unless this flag forces it out here.
            if (FlushNegotiationForNUnitTests)
            {
                conn.GetWriter().Flush();
            }
        }

        public static void NegotiateStartSsl(
            InUseConnections inUseConnections,
            PlasticServer server,
            IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            ClientCapabilitiesMessage.ZipOptions zipOptions = ClientCapabilitiesMessage.ZipOptions.None;
            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            // Version 0 is sent here and the real version is settled after SSL is up, through
            // NegotiateProtocolVersion.
            ClientCapabilitiesMessage clientCapsMsg = ClientCapabilitiesMessage.CreateForClient.Create(
                0,
                ClientCapabilitiesMessage.BasicClientCapabilities.StartSsl,
                zipOptions);

            clientCapsMsg.Write(conn.GetWriter());
            conn.GetWriter().Flush();

            // The capabilities were flushed in plain form; from this point every byte goes through
            // the SSL stream returned by StartSsl.Start.
            conn.StackStream((s) => {
                return StartSsl.Start(server, s, bCheckCertificateRevocation);
            });

            // Saved first because a MaxVersionSupportedByServer command in the server loop
            // overwrites conn.ProtocolVersion.
            byte clientProtocolVersion = conn.ProtocolVersion;

            NegotiateServerCommands(inUseConnections, server, conn, lz4BufferPool, bCheckCertificateRevocation);

            // Runs only when the server loop left a nonzero version; for example client 5, server
            // reports 3, then NegotiateProtocolVersion is asked with 5 and the server's reply
            // decides the final value.
            if (conn.ProtocolVersion > 0)
            {
                conn.ProtocolVersion = NegotiateProtocolVersion(
                    server, conn.GetReader(), conn.GetWriter(), clientProtocolVersion);
            }

            NegotiateClientCommands(server, bRetryWriteMethod, conn.GetReader(), conn.GetWriter());

            if (FlushNegotiationForNUnitTests)
            {
                conn.GetWriter().Flush();
            }
        }

        /// <summary>
        /// Reads one command byte per iteration and reacts to it; the loop test uses the raw byte,
        /// so the finish mark travels in the same byte as the last command.
        /// </summary>
        static void NegotiateServerCommands(
            InUseConnections inUseConnections,
            PlasticServer server,
            IPlasticProtocolClientConnection conn,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            byte clientCommand = 0;

            do
            {
                try
                {
                    clientCommand = conn.GetReader().ReadByte();
                }
                catch (IOException ex)
                {
                    mLog.ErrorFormat(
                        "Error receiving negotiation command from server {0} after sending capabilities. Most likely the server does not support Plastic Protocol. {1}",
                        server.OriginalUrl, ex.Message);

                    throw new CannotNegotiateException(string.Format(
                        "Unable to negotiate connection with server {0}. Most likely the server does not support the new Plastic Protocol. {1}",
                        server.OriginalUrl, ex.Message));
                }

                switch (NegotiationCommand.GetCommand(clientCommand))
                {
                    case NegotiationCommand.Command.NoCommand:
                        // do nothing
                        break;
                    case NegotiationCommand.Command.Error:
                        string error = conn.GetReader().ReadString();
                        string msg = string.Format(
                            "Error happened during connection negotiation with server {0}. {1}",
                            server.OriginalUrl, error);
                        mLog.ErrorFormat(
                            msg);
                        // The connection is removed from the in-use set and cancelled before
                        // throwing, so it is not handed out again.
                        CancelConnection(inUseConnections, conn);
                        throw new Exception(msg);
                    case NegotiationCommand.Command.MaxVersionSupportedByServer:
                        byte serverMaxVersion = conn.GetReader().ReadByte();
                        mLog.InfoFormat("Server said the maximum supported version is {0}", serverMaxVersion);
                        // Overwrites the connection's version directly with the server's value,
                        // with no comparison against the client's own.
                        conn.ProtocolVersion = serverMaxVersion;
                        break;
                    case NegotiationCommand.Command.SupportsCommand:
                        byte candidateCommand = conn.GetReader().ReadByte();
                        mLog.InfoFormat("Server asked if command {0} is supported", candidateCommand);
                        // The answer is one bool, flushed at once because the server waits for it
                        // before sending its next command.
                        conn.GetWriter().WriteBool(NegotiationCommand.IsValidServerCommand(candidateCommand));
                        conn.GetWriter().Flush();
                        break;
                    case NegotiationCommand.Command.ClientPleaseStartSsl:
                        mLog.InfoFormat("Server asked to switch to SSL");

                        // Stacks SSL on the current stream in the middle of the loop; later
                        // command bytes are read through it.
                        conn.StackStream((s) => {
                            return StartSsl.Start(server, s, bCheckCertificateRevocation);
                        });
                        break;
                    case NegotiationCommand.Command.ClientPleaseStartLz4:
                        mLog.Info("Server confirms to use LZ4 compression");

                        // The LZ4 layer is stacked first, so the acknowledgment byte below is
                        // already written through the compressed stream.
                        conn.StackStream((s) => {
                            return new PlasticLz4Stream(s, lz4BufferPool);
                        });

                        conn.GetWriter().WriteByte(
                            (byte)NegotiationCommand.Command.LZ4PlasticProtocolActivated);
                        conn.GetWriter().Flush();
                        break;
                    default:
                        string unknownCommandMsg = string.Format(
                            "Unknown command received from server {0}. {1}",
                            server.OriginalUrl, NegotiationCommand.GetCommand(clientCommand));
                        mLog.ErrorFormat(
                            unknownCommandMsg);
                        CancelConnection(inUseConnections, conn);
                        throw new Exception(unknownCommandMsg);
                }
            } while (!NegotiationCommand.IsDone(clientCommand));
        }

        /// <summary>
        /// Asks the server whether it supports version negotiation, then exchanges versions and
        /// returns the lower one; client 4 with server 6 gives 4, client 4 with server 2 gives 2.
        /// </summary>
        static byte NegotiateProtocolVersion(
            PlasticServer server,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            byte clientProtocolVersion)
        {
            writer.WriteByte(
                (byte)NegotiationCommand.Command.SupportsCommand);
            writer.WriteByte(
                (byte)NegotiationCommand.Command.MaxVersionSupportedByServer);
            writer.Flush();

            // A false answer means the server predates version negotiation, and version 0 is
            // returned without sending the client's version.
            if (!reader.ReadBoolean())
            {
                mLog.InfoFormat("Server {0} doesn't support client protocol version negotiation. The server is an old server using version 0. Using protocol version 0.",
                    server.OriginalUrl);

                return 0;
            }

            writer.WriteByte(
                (byte)NegotiationCommand.Command.MaxVersionSupportedByServer);
            writer.WriteByte(
                clientProtocolVersion);
            writer.Flush();

            byte serverProtocolVersion = reader.ReadByte();

            if (serverProtocolVersion >= clientProtocolVersion)
                return clientProtocolVersion;

            mLog.DebugFormat("The server '{0}' is using an older protocol version [{1}]. The client will use the server protocol version.",
                server.OriginalUrl, serverProtocolVersion);

            return serverProtocolVersion;
        }

        /// <summary>
        /// Sends the client's own commands; the last byte written carries the finish flag so the
        /// server knows the handshake is over.
        /// </summary>
        static void NegotiateClientCommands(
            PlasticServer server,
            bool bCheckServerSupportForWriteMethodRetry,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer)
        {
            // Without a retry check the client just ends negotiation with NoCommand marked as
            // finished.
            if (!bCheckServerSupportForWriteMethodRetry)
            {
                writer.WriteByte(
                    NegotiationCommand.SetFinishFlag(NegotiationCommand.Command.NoCommand));
                return;
            }

            // Check if server supports retry
            writer.WriteByte(
                (byte)NegotiationCommand.Command.SupportsCommand);
            writer.WriteByte(
                (byte)NegotiationCommand.Command.ServerActivateRetryWrite);
            writer.Flush();

            // A server that lacks retry support makes the handshake fail here, without cancelling
            // the connection as the server loop does.
            if (!reader.ReadBoolean())
            {
                throw new Exception(string.Format(
                        "Server {0} doesn't support write method retry using Plastic Protocol. The connection to the server failed but it can't be retried",
                        server.OriginalUrl));
            }

            // The retry activation itself is the final command and carries the finish flag.
            writer.WriteByte(NegotiationCommand.SetFinishFlag(
                NegotiationCommand.Command.ServerActivateRetryWrite));
        }

        /// <summary>
        /// Tolerates a null connection and a null in-use set; removal happens before Cancel so the
        /// tracking set never holds a cancelled connection.
        /// </summary>
        static void CancelConnection(InUseConnections inUseConnections, IClientConnection conn)
        {
            if (conn == null)
                return;

            if (inUseConnections != null)
                inUseConnections.Remove(conn);

            conn.Cancel();
        }

        /// <summary>
        /// Static and shared by every connection in the process, so setting either flag affects all
        /// negotiations until it is reset.
        /// </summary>
        public static bool SkipNegotiationForNUnitTests { get; set; }
        public static bool FlushNegotiationForNUnitTests { get; set; }

        /// <summary>
        /// Thrown only when reading a server command fails with an IOException.
        /// </summary>
        public class CannotNegotiateException : Exception
        {
            public CannotNegotiateException(string msg)
                : base(msg)
            {
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
