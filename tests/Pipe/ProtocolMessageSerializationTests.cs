/*
 * Writes network messages and values through PlasticBinaryWriter into a MemoryStream and reads
 * them back through PlasticBinaryReader. Each round trip checks that the fields survive and that
 * the byte counters match how far the stream moved. The reader's own behaviour is checked too:
 * pushed-back bytes, the end of the stream and a rejected message version. Other tests cover the
 * Git blob object id hash, exception serialization and the mapping between the two method
 * enumerations.
 */
using System.IO;
using System.Text;

using Codice.CM.Common.Serialization;
using Codice.Utils;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Xunit;

namespace Codice.Tests.Pipe
{
    public class ProtocolMessageSerializationTests
    {
        [Fact]
        public void StringArrayResponseRoundTripsAndIsReadableByBinaryReader()
        {
            StringArrayResponseMessage sent = new StringArrayResponseMessage();
            // An empty entry and a non-ASCII character check that lengths and multi-byte UTF-8
            // survive the trip.
            sent.Response = new string[] { "main", "", "/main/tâsk" };

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            ((INetworkMessage)sent).Serialize(writer);
            writer.Flush();
            // The writer is flushed first, so stream.Length counts every byte it reports.
            Assert.Equal(stream.Length, writer.GetWrittenBytes());

            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            StringArrayResponseMessage received = new StringArrayResponseMessage();
            ((INetworkMessage)received).Deserialize(reader);
            Assert.Equal(sent.Response, received.Response);
            // The reader must have consumed the whole stream, no more and no less.
            Assert.Equal(stream.Length, reader.GetReadBytes());

            stream.Position = 0;
            BinaryReader plain = new BinaryReader(stream, Encoding.UTF8);
            // Read with a plain BinaryReader, the layout is a leading version byte 0, an Int32
            // entry count of 3, then BinaryWriter-style length-prefixed UTF-8 strings.
            Assert.Equal(0, plain.ReadByte());
            Assert.Equal(3, plain.ReadInt32());
            Assert.Equal("main", plain.ReadString());
        }

        [Fact]
        public void PushedBackBytesAreReadFirstAndTheStreamEndThrowsEof()
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(new MemoryStream(new byte[] { 1, 2 }));

            Assert.Equal(1, reader.PeekByte());
            Assert.Equal(1, reader.ReadByte());
            reader.AddPeekByte(9);
            Assert.Equal(9, reader.ReadByte());
            Assert.Equal(2, reader.ReadByte());
            // Trace: the peek sees 1 without consuming it and the read then takes it. The pushed 9
            // comes before the stream's 2. With both stream bytes gone, PeekByte answers -1
            // instead of throwing.
            Assert.Equal(-1, reader.PeekByte());
            Assert.Throws<PlasticBinaryReader.EofException>(() => reader.ReadInt32());
            // Two bytes came from the stream, so neither the pushed-back 9 nor the failed
            // ReadInt32 adds to the count.
            Assert.Equal(2, reader.GetReadBytes());
        }

        [Fact]
        public void NewerMessageVersionIsRejected()
        {
            // A leading version byte of 1, where the writer above puts 0.
            MemoryStream stream = new MemoryStream(new byte[] { 1, 0, 0, 0, 0 });

            MethodVersion.MethodVersionNotSupportedException ex = Assert.Throws<
                MethodVersion.MethodVersionNotSupportedException>(() =>
                    ((INetworkMessage)new StringArrayResponseMessage()).Deserialize(
                        new PlasticBinaryReader(stream)));
            Assert.Equal(1, ex.VersionNotSupported);
        }

        [Fact]
        public void GitBlobOidHashesTheBlobHeaderAndTheContent()
        {
            byte[] content = Encoding.ASCII.GetBytes("hello\n");

            // The id is SHA-1 over the Git blob header, here "blob 6" and a zero byte, followed by
            // the six content bytes. The byte-array and stream overloads must agree.
            Assert.Equal(
                "ce013625030ba8dba906f756967f9e9ca394464a",
                System.Convert.ToHexStringLower(CryptoServices.ComputeHash(
                    HashAlgorithmType.GitSha1Oid, content)));
            Assert.Equal(
                "ce013625030ba8dba906f756967f9e9ca394464a",
                System.Convert.ToHexStringLower(CryptoServices.ComputeHash(
                    HashAlgorithmType.GitSha1Oid, new MemoryStream(content))));
        }

        [Fact]
        public void LabelQueryResultWithAMissingEntryKeepsTheEntriesAfterIt()
        {
            Codice.CM.Common.MarkerExtendedInfo label = new Codice.CM.Common.MarkerExtendedInfo();
            label.Id = 7;
            label.Name = "BL001";
            label.Changeset = 3;
            label.BranchName = "/main";
            label.BranchId = 2;

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            // A null slot ahead of a real label checks that a missing entry does not cut off or
            // shift the entries after it.
            new MarkerExtendedInfoArray(new System.Collections.ArrayList { null, label })
                .Serialize(writer);
            writer.Flush();

            stream.Position = 0;
            MarkerExtendedInfoArray received = new MarkerExtendedInfoArray(null);
            received.Deserialize(new PlasticBinaryReader(stream));

            // The null slot still counts, so the label stays at index 1.
            Assert.Equal(2, received.Data.Count);
            Codice.CM.Common.MarkerExtendedInfo second =
                (Codice.CM.Common.MarkerExtendedInfo)received.Data[1];
            Assert.Equal("BL001", second.Name);
            Assert.Equal(3, second.Changeset);
            Assert.Equal("/main", second.BranchName);
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void Version0GluonTryCheckinKeepsItsFlagAndItsRealMergeLinks()
        {
            TryCheckInMessage sent = new TryCheckInMessage();
            // Written at version 0 with the IsGluonTryCheckin option and one merge link. The
            // link's second constructor argument, 5, is read back as SourceChangesetId.
            sent.Version = 0;
            sent.RepId = new Codice.CM.Common.RepId(1);
            sent.TryCiSource = new Codice.CM.Common.TryCheckinSource();
            sent.TryCiSource.pendingMergeLinks = new SerializedPendingMergeLinks(
                new Codice.CM.Common.Merge.PendingMergeLink[] {
                    new Codice.CM.Common.Merge.PendingMergeLink(
                        2, 5, Codice.CM.Common.MergeType.Merge) });
            sent.TryCiSource.comment = "ci";
            sent.Options = Codice.CM.Common.TryCheckinOptions.IsGluonTryCheckin;

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            ((INetworkMessage)sent).Serialize(writer);
            writer.Flush();

            stream.Position = 0;
            TryCheckInMessage received = new TryCheckInMessage();
            ((INetworkMessage)received).Deserialize(new PlasticBinaryReader(stream));

            Assert.Equal(Codice.CM.Common.TryCheckinOptions.IsGluonTryCheckin, received.Options);
            Codice.CM.Common.Merge.PendingMergeLink link =
                Assert.Single(received.TryCiSource.pendingMergeLinks.Data);
            Assert.Equal(5, link.SourceChangesetId);
        }

        [Fact]
        public void EmptyHistoryIsReadToItsEnd()
        {
            HistoryBaseArrayResponseMessage sent = new HistoryBaseArrayResponseMessage();
            sent.History = new Codice.CM.Common.HistoryBase[0];

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            ((INetworkMessage)sent).Serialize(writer);
            writer.Flush();

            stream.Position = 0;
            ((INetworkMessage)new HistoryBaseArrayResponseMessage()).Deserialize(
                new PlasticBinaryReader(stream));
            // Even with no entries, the reader must consume everything written, or a following
            // message would start at the wrong byte.
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void PathSecurityErrorIsReadBackAsItsOwnType()
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            ExceptionSerialization.SerializeException(
                new Codice.CM.Common.CmPathSecurityException(
                    "ci", "/src", new Codice.CM.Common.RepId(4)), writer);
            writer.Flush();

            stream.Position = 0;
            // DeserializeException must rebuild the concrete exception type, not a base one, along
            // with its description and repository id.
            Codice.CM.Common.CmPathSecurityException received =
                Assert.IsType<Codice.CM.Common.CmPathSecurityException>(
                    ExceptionSerialization.DeserializeException(new PlasticBinaryReader(stream)));
            Assert.Equal("/src", received.SOTDescription);
            Assert.Equal(4u, received.RepId.Id);
        }

        [Fact]
        public void EveryVersion0MethodConvertsBothWays()
        {
            foreach (PlasticMethodsVersion0 v0 in System.Enum.GetValues<PlasticMethodsVersion0>())
            {
                // This value is left out of the round trip; every other version-0 method must map
                // to a method and back to itself.
                if (v0 == PlasticMethodsVersion0.NotFoundBecauseBadConversion)
                    continue;

                Assert.True(ConvertPlasticMethods.TryFromVersion0(v0, out PlasticMethods method));
                Assert.True(ConvertPlasticMethods.TryToVersion0(method, out PlasticMethodsVersion0 back));
                Assert.Equal(v0, back);
            }

            // Unknow has no version-0 counterpart, so the conversion reports failure.
            Assert.False(ConvertPlasticMethods.TryToVersion0(PlasticMethods.Unknow, out _));
        }
    }
}
