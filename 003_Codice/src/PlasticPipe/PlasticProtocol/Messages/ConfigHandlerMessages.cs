/*
 * Defines the wire messages for server encryption, license upload and retrieval, cloud storage
 * settings, the server instance id, the web admin address and certificate installation, plus a
 * helper that skips unread request input. Each message first writes a version byte through
 * MethodVersion, and its Deserialize checks that byte. Deserialize then reads fields in exactly
 * the order Serialize wrote them, so the two methods of a class must change together. Optional
 * strings and objects are preceded by a boolean flag. InputDiscarder works on the raw reader: it
 * turns read buffering off, scans for a marker followed by a byte count, and turns buffering back
 * on when it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetServerEncryptionMessage : INetworkMessage
    {
        /// <summary>
        /// Written first by Serialize; Deserialize reads it back through
        /// DeserializeCheckVersionOne, so the sent value and that check must agree.
        /// </summary>
        public byte Version = 1;

        public string Server;
        /// <summary>
        /// Typed as a compression enum but sent as a 16-bit integer and cast back on read, so its
        /// values must fit in a short.
        /// </summary>
        public EnumCompressionType Encryption;
        public string Password;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A presence flag comes before the string, so a null Server is sent as false with no
            // string and read back as null; the reader checks the same flag before calling
            // ReadString.
            writer.WriteBool(Server != null);
            if (Server != null)
            {
                writer.WriteString(Server);
            }

            writer.WriteInt16((short)Encryption);

            writer.WriteBool(Password != null);
            if (Password != null)
            {
                writer.WriteString(Password);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            if (reader.ReadBoolean())
            {
                Server = reader.ReadString();
            }

            Encryption = (EnumCompressionType)reader.ReadInt16();

            if (reader.ReadBoolean())
            {
                Password = reader.ReadString();
            }
        }
    }

    public class UpdateLicenseMessage : INetworkMessage
    {
        public byte Version = 0;

        /// <summary>
        /// Must be non-null when serializing, since its Length is read unconditionally; an empty
        /// array is sent as a zero length followed by no bytes.
        /// </summary>
        public byte[] LicenseData;
     
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(LicenseData.Length);
            writer.WriteBytes(LicenseData, 0, LicenseData.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The Int32 length prefix written by Serialize; ReadLicenseBytes rejects negative
            // values before reading any data.
            int dataLength = reader.ReadInt32();
            LicenseData = ReadLicenseBytes(reader, dataLength);
        }

        /// <summary>
        /// Copies exactly dataLength bytes from the reader, one at a time, into a growing buffer
        /// and returns them as a new array. A negative length throws InvalidDataException, and zero
        /// returns an empty array.
        /// </summary>
        static byte[] ReadLicenseBytes(PlasticBinaryReader reader, int dataLength)
        {
            if (dataLength < 0)
                throw new InvalidDataException("Invalid license data length");

            using (MemoryStream data = new MemoryStream())
            {
                for (int i = 0; i < dataLength; i++)
                    data.WriteByte(reader.ReadByte());

                return data.ToArray();
            }
        }
    }

    public class CloudStorageConfigurationResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        /// <summary>
        /// Must be set before Serialize, which reads its members without a null check; Deserialize
        /// always replaces it with a new instance.
        /// </summary>
        public CloudStorageConfiguration CloudConfiguration;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(CloudConfiguration.Credentials != null);
            if (CloudConfiguration.Credentials != null)
            {
                writer.WriteString(CloudConfiguration.Credentials);
            }

            writer.WriteBool(CloudConfiguration.Container != null);
            if (CloudConfiguration.Container != null)
            {
                writer.WriteString(CloudConfiguration.Container);
            }

            // Written without a presence flag, so it is the last field of the message on both
            // sides.
            writer.WriteBool(CloudConfiguration.IsEncrytionNeeded);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CloudConfiguration = new CloudStorageConfiguration();

            if (reader.ReadBoolean())
            {
                CloudConfiguration.Credentials = reader.ReadString();
            }

            if (reader.ReadBoolean())
            {
                CloudConfiguration.Container = reader.ReadString();
            }

            CloudConfiguration.IsEncrytionNeeded = reader.ReadBoolean();
        }
    }

    public class CloudStorageSasConfigurationResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        /// <summary>
        /// Uses the same layout as CloudStorageConfigurationResponseMessage, two flagged optional
        /// strings followed by the encryption boolean, but with a shared access signature and a
        /// data folder URL.
        /// </summary>
        public CloudStorageSasConfiguration CloudConfiguration;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(CloudConfiguration.SharedAccessSignature != null);
            if (CloudConfiguration.SharedAccessSignature != null)
            {
                writer.WriteString(CloudConfiguration.SharedAccessSignature);
            }

            writer.WriteBool(CloudConfiguration.DataFolderUrl != null);
            if (CloudConfiguration.DataFolderUrl != null)
            {
                writer.WriteString(CloudConfiguration.DataFolderUrl);
            }

            writer.WriteBool(CloudConfiguration.IsEncrytionNeeded);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CloudConfiguration = new CloudStorageSasConfiguration();

            if (reader.ReadBoolean())
            {
                CloudConfiguration.SharedAccessSignature = reader.ReadString();
            }

            if (reader.ReadBoolean())
            {
                CloudConfiguration.DataFolderUrl = reader.ReadString();
            }

            CloudConfiguration.IsEncrytionNeeded = reader.ReadBoolean();
        }
    }

    public class LicenseDataResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public LicenseData LicenseData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeLicenseData(LicenseData, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            LicenseData = DeserializeLicenseData(reader);
        }

        /// <summary>
        /// Writes the license as a fixed sequence: UserNumber, a one-byte type code, Edition,
        /// expiration ticks, NumberOfDays, ClientName, generation ticks and Features. The type code
        /// is 0 for eltLimitedDate, 1 for eltLimitedDays and 2 for anything else, so any other enum
        /// value is sent as unlimited.
        /// </summary>
        static void SerializeLicenseData(LicenseData lic, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(lic.UserNumber);

            switch (lic.LicenseType)
            {
                case EnumLicenseType.eltLimitedDate:
                    writer.WriteByte(0);
                    break;
                case EnumLicenseType.eltLimitedDays:
                    writer.WriteByte(1);
                    break;
                default:
                    writer.WriteByte(2);   //eltUnlimited
                    break;
            }

            writer.WriteInt32(lic.Edition);
            // DateTime values travel as raw Ticks, so their Kind is not preserved;
            // DeserializeLicenseData rebuilds them with the tick constructor, which yields
            // DateTimeKind.Unspecified.
            writer.WriteInt64(lic.ExpirationDate.Ticks);
            writer.WriteInt32(lic.NumberOfDays);
            writer.WriteString(lic.ClientName);
            writer.WriteInt64(lic.GenerationDate.Ticks);
            writer.WriteInt64(lic.Features);
        }

        static LicenseData DeserializeLicenseData(PlasticBinaryReader reader)
        {
            LicenseData res = new LicenseData();
            res.UserNumber = reader.ReadInt32();

            // Any code other than 0 or 1 is read as unlimited; for example, a byte of 2 and a byte
            // of 7 both give eltUnlimited.
            switch (reader.ReadByte())
            {
                case 0:
                    res.LicenseType = EnumLicenseType.eltLimitedDate;
                    break;
                case 1:
                    res.LicenseType = EnumLicenseType.eltLimitedDays;
                    break;
                default:
                    res.LicenseType = EnumLicenseType.eltUnlimited;
                    break;
            }

            res.Edition = reader.ReadInt32();
            res.ExpirationDate = new DateTime(reader.ReadInt64());
            res.NumberOfDays = reader.ReadInt32();
            res.ClientName = reader.ReadString();
            res.GenerationDate = new DateTime(reader.ReadInt64());
            res.Features = reader.ReadInt64();

            return res;
        }
    }

    public class ServerInstanceIdResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        /// <summary>
        /// Typed as object, but Serialize casts it to Guid, so any non-null value must be a boxed
        /// Guid or the cast throws InvalidCastException.
        /// </summary>
        public object InstanceId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(InstanceId != null);
            if (InstanceId != null)
            {
                SerializedObjectManager.SerializeGUID((Guid)InstanceId, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadBoolean())
            {
                InstanceId = SerializedObjectManager.DeserializeGUID(reader);
            }
        }
    }

    public class WebadminAddressMessage : INetworkMessage
    {
        public byte Version = 0;
        public WebadminAddress WebadminAddress;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag here means absent: true is written for null, the reverse of the presence
            // flags used by the other messages in this file.
            if (WebadminAddress == null)
            {
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            writer.WriteInt32(WebadminAddress.Port);
            writer.WriteBool(WebadminAddress.IsHttps);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadBoolean())
            {
                WebadminAddress = null;
                return;
            }

            // C# evaluates arguments left to right, so the Int32 port is read before the HTTPS
            // flag, matching the order in Serialize.
            WebadminAddress = new WebadminAddress(reader.ReadInt32(), reader.ReadBoolean());
        }
    }

    /// <summary>
    /// Skips the remaining input of a request by scanning byte by byte for DiscardSequence followed
    /// by an Int64. That Int64 must equal the number of bytes read between requestStart and the
    /// marker.
    /// </summary>
    public static class InputDiscarder
    {
        /// <summary>
        /// requestStart is the reader's GetReadBytes count at the start of the request. The method
        /// returns only after finding a marker whose following Int64 equals the bytes consumed
        /// since then; until then it keeps reading.
        /// </summary>
        public static void DiscardPending(PlasticBinaryReader reader, int requestStart)
        {
            try
            {
                // Paired with StartReadBuffering in the finally block, so buffering is restored on
                // both the return and the exception path.
                StreamStack.StopReadBuffering(reader);

                Queue<byte> discardSequenceQueue = new Queue<byte>();

                // Fills a sliding window with the first DiscardSequence.Length bytes; the end of
                // the loop then shifts the window one byte at a time.
                for (int i = 0; i < DiscardSequence.Length; i++)
                    discardSequenceQueue.Enqueue(reader.ReadByte());

                // Holds bytes already taken from the reader that must be scanned again; ReadByte
                // and ReadInt64 below drain it before touching the reader.
                Queue<byte> enqueuedRead = new Queue<byte>();

                while (true)
                {
                    if (SameSequence(DiscardSequence, discardSequenceQueue))
                    {
                        long toDiscardBytes = ReadInt64(reader, enqueuedRead);

                        // Bytes consumed since the request began, minus the marker and the 8-byte
                        // count. Example: requestStart 100 and GetReadBytes 150 give 150 - 100 -
                        // 10 - 8 = 32, so a stored count of 32 ends the scan.
                        long discarded = reader.GetReadBytes() 
                            - requestStart - DiscardSequence.Length - sizeof(System.Int64);

                        if (toDiscardBytes == discarded)
                        {
                            mLog.InfoFormat("Discarded input from unsupported method call. Bytes to discard {0}",
                                discarded);
                            ///
                            /// we've found the 10 13 1 0 5 discard sequence and the following int64
                            /// indicates exactly the memory that we haven't read. Our job is done
                            return;
                        }

                        // A false match: the eight bytes just read as a count may contain the
                        // start of the real marker, so they are re-encoded with BitConverter and
                        // queued to pass through the window again.
                        EnqueueBytes(enqueuedRead, toDiscardBytes);

                        //
                        // this sequence was not THE sequence, discard and keep looking
                        // for it in the stream
                        //
                    }

                    // Slides the window forward by one byte, taking queued re-scan bytes before
                    // new ones from the reader.
                    discardSequenceQueue.Dequeue();
                    discardSequenceQueue.Enqueue(ReadByte(reader, enqueuedRead));
                }
            }
            finally
            {
                StreamStack.StartReadBuffering(reader);
            }
        }

        /// <summary>
        /// Splits the value into its BitConverter bytes and appends them to the queue in array
        /// order.
        /// </summary>
        static void EnqueueBytes(Queue<byte> enqueuedRead, long bytesToEnqueue)
        {
            byte[] enq = BitConverter.GetBytes(bytesToEnqueue);
            for (int i = 0; i < enq.Length; i++)
                enqueuedRead.Enqueue(enq[i]);
        }

        static byte ReadByte(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count > 0)
            {
                return queued.Dequeue();
            }

            return reader.ReadByte();
        }

        /// <summary>
        /// With an empty queue, reads the Int64 straight from the reader. Otherwise it builds eight
        /// bytes, taking queued ones first and the rest from the reader, and joins them with
        /// BitConverter.
        /// </summary>
        static long ReadInt64(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count == 0)
                return reader.ReadInt64();

            byte[] bytes = new byte[8];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (queued.Count > 0)
                    bytes[i] = queued.Dequeue();
                else
                    bytes[i] = reader.ReadByte();
            }

            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Compares the window with the sequence in queue order, oldest byte first, and stops at
        /// the first difference. The window holds exactly sequence.Length bytes whenever it is
        /// called here, because each loop pass dequeues one byte and enqueues one.
        /// </summary>
        static bool SameSequence(byte[] sequence, Queue<byte> q)
        {
            byte[] queueElements = q.ToArray();
            bool bIsTrue = true;

            for (int i = 0; i < sequence.Length; i++)
            {
                bIsTrue = bIsTrue && sequence[i] == queueElements[i];

                if (!bIsTrue)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Its Length sets both the size of the scanning window and the offset subtracted when
        /// counting discarded bytes.
        /// </summary>
        internal static readonly byte[] DiscardSequence = new byte[] { 10, 13, 1, 0, 5, 10, 13, 1, 0, 5 };
        
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PlasticProto.ConnectionFromClient");
    }

    public class InstallServerCertificateMessage : INetworkMessage
    {
        public byte Version = 1;
        public PlasticCertInfo CertificateInfo;
        public bool AddToStore;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializePlasticCertInfo(CertificateInfo, writer);

            // AddToStore follows the certificate block, so Deserialize reads it last.
            writer.WriteBool(AddToStore);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CertificateInfo = DeserializePlasticCertInfo(reader);

            AddToStore = reader.ReadBoolean();
        }

        /// <summary>
        /// Writes the certificate's strings and booleans in a fixed sequence, with no presence
        /// flags or per-field versioning. DeserializePlasticCertInfo reads them in the same order,
        /// so fields must be added or moved in both methods together.
        /// </summary>
        internal static void SerializePlasticCertInfo(
            PlasticCertInfo cert, PlasticBinaryWriter writer)
        {
            writer.WriteString(cert.Subject);
            writer.WriteString(cert.Issuer);
            writer.WriteString(cert.Format);
            writer.WriteString(cert.ExpirationDateString);
            writer.WriteString(cert.KeyAlgorithm);
            writer.WriteString(cert.CertHashString);
            writer.WriteString(cert.CalculatedMd5);

            writer.WriteBool(cert.bAlreadyInstalledOnServer);
            writer.WriteBool(cert.NeedsUserCertValidation);
            writer.WriteBool(cert.NeedsUserHostValidation);

            writer.WriteString(cert.Hostname);
            writer.WriteString(cert.CertHostname);        
        }


        internal static PlasticCertInfo DeserializePlasticCertInfo(
            PlasticBinaryReader reader)
        {
            PlasticCertInfo cert = new PlasticCertInfo();

            cert.Subject = reader.ReadString();
            cert.Issuer = reader.ReadString();
            cert.Format = reader.ReadString();
            cert.ExpirationDateString = reader.ReadString();
            cert.KeyAlgorithm = reader.ReadString();
            cert.CertHashString = reader.ReadString();
            cert.CalculatedMd5 = reader.ReadString();

            cert.bAlreadyInstalledOnServer = reader.ReadBoolean();
            cert.NeedsUserCertValidation = reader.ReadBoolean();
            cert.NeedsUserHostValidation = reader.ReadBoolean();

            cert.Hostname = reader.ReadString();
            cert.CertHostname = reader.ReadString();

            return cert;
        }
    }
}
