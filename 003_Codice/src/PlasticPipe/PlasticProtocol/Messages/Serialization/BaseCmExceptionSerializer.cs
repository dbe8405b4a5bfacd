/*
 * Writes and reads the portable part of a CmException: its message key, then a 16-bit argument
 * count, then each argument as a string. Arguments lose their types on the way, since each is sent
 * through ToString and read back as a string.
 */
using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Update;

using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class BaseCmExceptionSerializer
    {
        internal static void Serialize(
            CmException e,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(e.KeyMessage);

            object[] args = e.GetExceptionArgsForSerialization();

            // A null argument array and an empty one both put a count of zero on the wire.
            if (args == null)
            {
                writer.WriteInt16(0);
                return;
            }

            writer.WriteInt16((short)args.Length);

            for (int i = 0; i < args.Length; i++)
            {
                writer.WriteString(args[i].ToString());
            }
        }

        internal static void Deserialize(
            PlasticBinaryReader reader,
            out string messageId,
            out object[] paramList,
            out string defaultMessage)
        {
            messageId = reader.ReadString();

            paramList = null;
            defaultMessage = null;

            short argsCount = reader.ReadInt16();

            // A zero count leaves paramList and defaultMessage null, so a reader never gets an
            // empty array.
            if (argsCount == 0)
                return;

            paramList = new object[argsCount];

            for (int i = 0; i < argsCount; i++)
            {
                paramList[i] = reader.ReadString();
            }

            // The default message is taken from the raw strings before the exception arguments are
            // extracted and paramList is replaced, so these two calls must stay in this order.
            defaultMessage = CmException.GetDefaultMessageFromSerializationArgs(paramList);

            paramList = CmException.GetExceptionArgsFromSerializationArgs(paramList);
        }
    }
}
