/*
 * Runs the server side of connection setup for one client, driven by the client's capabilities
 * message. If the client asks to skip negotiation, the versions are reconciled with no bytes
 * exchanged. Otherwise the server first handles an SSL start the client requested, then sends its
 * own commands in a fixed order (forced SSL, then LZ4), ending with a finish byte. After that it
 * answers client commands until one carries the finish flag. SSL and LZ4 push new streams onto the
 * shared StreamStack and replace the reader and writer, so every later step must use the replaced
 * instances.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server
{
    public static class CapabilityNegotiation
    {
        /// <summary>
        /// Chooses per client address whether the server forces SSL; a null policy or a false Match
        /// skips the forced-SSL step.
        /// </summary>
        public interface IEnforceSslForClient
        {
            bool Match(string clientAddress);
        }

        /// <summary>
        /// The reader and writer are passed by ref because SSL or LZ4 setup rebinds them to the new
        /// top of the stack. On entry protocolVersion holds the server's version, and on exit it
        /// holds the agreed version.
        /// </summary>
        public static void Negotiate(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities,
            FlexibleBufferPool lz4BufferPool,
            string clientAddress,
            X509Certificate cert,
            IEnforceSslForClient enforceSsl,
            ref byte protocolVersion,
            out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;
            byte clientProtocolVersion = clientCapabilities.GetVersion();
            // With skip negotiation, an equal version returns unchanged and an older client lowers
            // protocolVersion, while a newer one is refused. For example, server 5 and client 3
            // gives 3; client 6 throws.
            if (clientCapabilities.SkipNegotiation())
            {
                if (clientProtocolVersion == protocolVersion)
                    return;

                if (clientProtocolVersion > protocolVersion)
                {
                    throw new NotSupportedException("Newer client protocol version not allower using SkipNegotiation");
                }

                mLog.DebugFormat("Protocol version set to client {0} version [{1}] without negotiation.",
                                 clientAddress, clientProtocolVersion);
                protocolVersion = clientProtocolVersion;
                return;
            }

            // A client-requested SSL start happens before any other negotiation byte, so all later
            // traffic, including the version exchange, goes through the SSL stream.
            if (clientCapabilities.StartSsl())
            {
                if (cert == null)
                    throw new Exception("Client requires SSL but no certificate available");

                ProcessStartSslCapability(st, ref reader, ref writer, cert);
            }

            // A client newer than the server gets a notice here, before the command exchange; the
            // final version is only settled after NegotiateClientCommands.
            if (clientProtocolVersion > protocolVersion)
            {
                mLog.DebugFormat(
                    "The Plastic Protocol version [{0}] sent by the client [{1}] is not supported by this server. " +
                    "Will send the client the max supported version by the server [{2}].",
                    clientProtocolVersion, clientAddress, protocolVersion);

                SendSupportedVersion(writer, clientAddress);
            }

            NegotiateServerCommands(
                st, ref reader, ref writer, clientAddress, cert, enforceSsl, clientCapabilities, lz4BufferPool);
            NegotiateClientCommands(reader, writer, clientAddress, protocolVersion,
                                    ref clientProtocolVersion, out bRetryWriteMethod);

            // This step can only lower the version. clientProtocolVersion is either the byte the
            // client sent with NegotiateProtocolVersion or its capabilities version if no such
            // command came. For example, server 5 and a client reply of 4 gives 4.
            if (clientProtocolVersion < protocolVersion)
            {
                mLog.DebugFormat(
                    "The server Plastic Protocol version [{0}] is not supported by the client [{1}]. " +
                    "The server will use the client version [{2}].",
                    protocolVersion, clientAddress, clientProtocolVersion);

                protocolVersion = clientProtocolVersion;
            }
        }

        static void ProcessStartSslCapability(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            X509Certificate cert)
        {
            StartSslAsServer(st, cert, out reader, out writer);
        }

        /// <summary>
        /// SSL runs before LZ4, so the LZ4 stream is stacked above the SSL stream and the
        /// compressed bytes are what get encrypted.
        /// </summary>
        static void NegotiateServerCommands(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            string clientAddress,
            X509Certificate cert,
            IEnforceSslForClient enforceSsl,
            ClientCapabilitiesMessage clientCapabilities,
            FlexibleBufferPool lz4BufferPool)
        {
            AskClientToStartSsl(
                st, ref reader, ref writer, clientAddress, cert, enforceSsl);

            if (lz4BufferPool != null)
                AskClientToStartLz4(
                    st, ref reader, ref writer, clientCapabilities, lz4BufferPool);

            // The finish byte is written below the buffered layer so it reaches the client at
            // once.
            PlasticBinaryWriter nonBufferedWriter = StreamStack.GetNonBufferedWriter(writer);
            nonBufferedWriter.WriteByte(
                NegotiationCommand.SetFinishFlag(NegotiationCommand.Command.NoCommand));
            nonBufferedWriter.Flush();
        }

        static void AskClientToStartLz4(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities,
            FlexibleBufferPool lz4BufferPool)
        {
            // A client without LZ4 support gets no LZ4 command at all, and its stack stays as it
            // is.
            if (!clientCapabilities.SupportsLz4())
                return;

            writer.WriteByte(6);
            writer.Flush();

            // The buffered layer must hold no unread bytes before it is removed, because
            // read-ahead data from the uncompressed stream would otherwise be lost. Its buffer is
            // released before unstacking.
            if (st.Top() is PlasticBufferedStream)
            {
                if ((st.Top() as PlasticBufferedStream).GetBufferedBytesLeftToRead() > 0)
                {
                    throw new Exception("LZ4 negotiation aborted, there are bytes pending to be read");
                }
                (st.Top() as PlasticBufferedStream).EnsureBufferReleased();
                st.Unstack();
            }

            // LZ4 wraps whatever was under the removed buffer, and a fresh 2 MiB buffered layer
            // from the shared pool goes on top of it.
            PlasticLz4Stream lz4Stream = new PlasticLz4Stream(st.Top(), lz4BufferPool);
            st.Stack(lz4Stream);
            st.Stack(PlasticBufferedStream.WithBufferPool(
                         lz4Stream,
                         FlexibleBufferPool.Shared,
                         2 * 1024 * 1024));

            // The new reader and writer bind to the stack, so the client's reply is read through
            // the LZ4 layer; any value other than 7 fails the negotiation.
            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);

            byte response = reader.ReadByte();
            if (response != 7)
            {
                throw new Exception("LZ4 negotiation failed");
            }
        }

        static void AskClientToStartSsl(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            string clientAddress,
            X509Certificate cert,
            IEnforceSslForClient enforceSsl)
        {
            // Forced SSL applies only when a policy exists and it matches this client's address.
            if (enforceSsl == null || !enforceSsl.Match(clientAddress))
                return;

            writer.WriteByte(4);
            writer.Flush();

            // An IO failure in the handshake is logged and rethrown, so the connection is
            // rejected.
            try
            {
                StartSslAsServer(st, cert, out reader, out writer);
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat(
                    "Error trying to force SSL to client {0}. Connection will be rejected. Error: {1}.",
                    clientAddress, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads one command byte per pass until a byte carries the finish flag. Each query gets an
        /// immediate flushed reply, so the client can wait for it before sending its next command.
        /// </summary>
        static void NegotiateClientCommands(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            string clientAddress,
            byte serverProtocolVersion,
            ref byte clientProtocolVersion,
            out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;
            byte commandByte;

            do
            {
                // The command kind and the finish flag share this byte, so a single byte can both
                // carry a command and end the loop.
                commandByte = reader.ReadByte();

                switch (NegotiationCommand.GetCommand(commandByte))
                {
                    case NegotiationCommand.Command.NoCommand:
                        break;
                    case NegotiationCommand.Command.SupportsCommand:
                        byte clientCommand = reader.ReadByte();
                        writer.WriteBool(
                            NegotiationCommand.IsValidClientCommand(clientCommand));
                        writer.Flush();
                        break;
                    // No reply is sent for this command; the flag only reaches the caller through
                    // bRetryWriteMethod.
                    case NegotiationCommand.Command.ServerActivateRetryWrite:
                        bRetryWriteMethod = true;
                        break;
                    // The server replies with its own version, and the client's byte replaces
                    // clientProtocolVersion for the comparison in Negotiate.
                    case NegotiationCommand.Command.NegotiateProtocolVersion:
                        clientProtocolVersion = reader.ReadByte();
                        writer.WriteByte(serverProtocolVersion);
                        writer.Flush();
                        break;
                    // The client's error text ends negotiation with an exception that names the
                    // client address.
                    case NegotiationCommand.Command.Error:
                        string error = reader.ReadString();
                        throw new Exception(string.Format(
                                                "Error happened during connection negotiation with client {0}. {1}",
                                                clientAddress, error));
                    // An unknown command is reported back as a finish-flagged Error before
                    // throwing, so the client does not wait for further replies.
                    default:
                        string unknownCommand = string.Format(
                            "The command [{0}] received from client [{1}] is not supported by this server",
                            commandByte, clientAddress);
                        SendErrorMessage(writer, unknownCommand);
                        throw new Exception(unknownCommand);
                }
            } while (!NegotiationCommand.IsDone(commandByte));
        }

        /// <summary>
        /// Authenticates as server with no client certificate and no revocation check. It then
        /// stacks the SSL stream and a 2 MiB buffered layer over it, and rebuilds the reader and
        /// writer because the old ones point at the previous top.
        /// </summary>
        static void StartSslAsServer(
            StreamStack st,
            X509Certificate cert,
            out PlasticBinaryReader reader, out PlasticBinaryWriter writer)
        {
            SslStream sslStream = st.CreateSslStream();
            sslStream.AuthenticateAsServer(
                cert,
                clientCertificateRequired: false,
                EnableSslProtocols.All,
                checkCertificateRevocation: false);

            mLog.DebugFormat("Negotiated SSL connection using protocol {0}", sslStream.SslProtocol);

            st.Stack(sslStream);
            st.Stack(PlasticBufferedStream.WithBufferPool(
                         st.Top(),
                         FlexibleBufferPool.Shared,
                         2 * 1024 * 1024));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        /// <summary>
        /// Skips the buffered layer so the error reaches the client at once; the reassigned writer
        /// is only this local copy.
        /// </summary>
        static void SendErrorMessage(PlasticBinaryWriter writer, string errorMsg)
        {
            writer = StreamStack.GetNonBufferedWriter(writer);
            writer.WriteByte(NegotiationCommand.SetFinishFlag(NegotiationCommand.Command.Error));
            writer.WriteString(errorMsg);
            writer.Flush();
        }

        /// <summary>
        /// Writes the bytes 2 and 0 unbuffered; any failure is logged with the client address and
        /// rethrown.
        /// </summary>
        static void SendSupportedVersion(PlasticBinaryWriter writer, string clientAddress)
        {
            try
            {
                writer = StreamStack.GetNonBufferedWriter(writer);
                writer.WriteByte(2);
                writer.WriteByte(0);
                writer.Flush();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to send the max supported version to client {0}. {1}",
                    clientAddress, ex.Message);
                throw;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
