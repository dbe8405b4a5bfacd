/*
 * Transfers an optional array of check-in exceptions. A null marker comes first; when the array is
 * present, a count and each exception follow, encoded by the check-in serializer. The reader
 * rebuilds the array in the same order.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class CheckInExceptionArrayResponseMessage : INetworkMessage
    {
        public CheckInExceptionArrayResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag is true for a null array, and then nothing else follows, so the receiver
            // returns early and leaves the field null.
            writer.WriteBool(CheckInExceptionArray == null);
            if (CheckInExceptionArray == null)
                return;

            // For example, two exceptions are written as false, 2, then the two entries; an empty
            // array writes false, 0 and comes back empty rather than null.
            writer.WriteInt32(CheckInExceptionArray.Length);

            for(int i = 0; i < CheckInExceptionArray.Length; ++i)
            {
                ItemHandlerMessagesSerialization.Checkin
                    .SerializeCheckInException(CheckInExceptionArray[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadBoolean())
                return;

            int length = reader.ReadInt32();
            // A negative count from the stream is rejected before any element is read.
            if (length < 0)
                throw new ArgumentOutOfRangeException("length");
            List<CheckinException> exceptions = new List<CheckinException>();

            for(int i = 0; i < length; ++i)
            {
                exceptions.Add(ItemHandlerMessagesSerialization.Checkin
                    .DeserializeCheckInException(reader));
            }

            CheckInExceptionArray = exceptions.ToArray();
        }

        internal byte Version = 0;

        internal CheckinException[] CheckInExceptionArray;
    }
}
