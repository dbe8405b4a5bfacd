/*
 * Writes and reads a list of repository specs in a binary stream: a 16-bit count, then a name and
 * a server string per spec. ReadRepSpecs consumes exactly the fields WriteRepSpecs produced, in
 * the same order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.WorkspaceServer
{
    public static class RepSpecDataStore
    {
        public static void WriteRepSpecs(
            PlasticBinaryWriter writer,
            List<RepositorySpec> repSpecs)
        {
            // The count is stored as a 16-bit signed value, so a round trip needs at most 32767
            // specs.
            writer.WriteInt16((short)repSpecs.Count);
            foreach (RepositorySpec repSpec in repSpecs)
            {
                writer.WriteString(repSpec.Name);
                writer.WriteString(repSpec.Server);
            }
        }

        public static List<RepositorySpec> ReadRepSpecs(PlasticBinaryReader reader)
        {
            short repSpecsCount = reader.ReadInt16();
            List<RepositorySpec> repSpecs = new List<RepositorySpec>(repSpecsCount);
            for(short count = 0; count < repSpecsCount; count++)
            {
                // C# evaluates arguments left to right, so the first ReadString yields the name
                // and the second the server, matching the write order.
                RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                    reader.ReadString(),
                    reader.ReadString());
                repSpecs.Add(repSpec);
            }
            return repSpecs;
        }
    }
}
