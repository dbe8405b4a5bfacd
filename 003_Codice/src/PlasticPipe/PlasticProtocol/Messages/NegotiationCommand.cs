/*
 * Encodes a negotiation command in one byte: the low seven bits hold a Command value, and the top
 * bit marks the final command of the negotiation. SetFinishFlag builds such a byte, IsDone tests
 * the top bit, and GetCommand strips it. The two IsValid methods check which commands each side
 * may send.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public static class NegotiationCommand
    {
        public enum Command :byte
        {
            NoCommand,
            Error,
            MaxVersionSupportedByServer,
            SupportsCommand,
            ClientPleaseStartSsl,
            ServerActivateRetryWrite,
            ClientPleaseStartLz4,
            Ok,
            NegotiateProtocolVersion,
            // The client's answer to ClientPleaseStartLz4 once its LZ4 stream is stacked; the
            // server reads it as 7.
            LZ4PlasticProtocolActivated = Ok
        }

        public static bool IsDone(byte command)
        {
            // For example, SetFinishFlag(Command.Ok) gives 128 | 7 = 135. IsDone(135) is then
            // true, and GetCommand(135) returns 7, which is Ok.
            return (command & OK_DONE_NEGOTIATION_COMMAND) == OK_DONE_NEGOTIATION_COMMAND;
        }

        public static Command GetCommand(byte command)
        {
            byte cleanCommand = (byte)(command & CLEAN_OK_DONE);
            return (Command)cleanCommand;
        }

        internal static bool IsValidClientCommand(byte command)
        {
            // The byte is cast without masking, so a byte carrying the finish flag matches none of
            // the listed commands unless GetCommand strips the flag first.
            Command cmd = (Command)(command);
            return
                cmd == Command.SupportsCommand
                || cmd == Command.ServerActivateRetryWrite
                || cmd == Command.NegotiateProtocolVersion
                || cmd == Command.Error;
        }

        internal static bool IsValidServerCommand(byte command)
        {
            Command cmd = (Command)(command);
            return
                cmd == Command.SupportsCommand
                || cmd == Command.ClientPleaseStartSsl
                || cmd == Command.ClientPleaseStartLz4
                || cmd == Command.MaxVersionSupportedByServer
                || cmd == Command.Error;
        }

        public static byte SetFinishFlag(Command cmd)
        {
            return (byte)(OK_DONE_NEGOTIATION_COMMAND | (byte)cmd);
        }

        const byte OK_DONE_NEGOTIATION_COMMAND = (1 << 7);
        const byte CLEAN_OK_DONE = OK_DONE_NEGOTIATION_COMMAND - 1;
    }
}
