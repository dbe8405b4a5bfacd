/*
 * Reads back the path list written by SerializeDownloadFilesRequest: a version byte, a 32-bit
 * count, then that many strings. The reader is closed even if reading throws.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands
{
    public static class DeserializeDownloadFilesRequest
    {
        public static List<string> Deserialize(Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            try
            {
                // A version byte other than CURRENT_VERSION yields an empty list instead of an
                // error, so the caller cannot tell it apart from a request with no paths.
                if (reader.ReadByte() != SerializeDownloadFilesRequest.CURRENT_VERSION)
                    return new List<string>();

                uint nPaths = reader.ReadUInt32();

                List<string> result = new List<string>();

                for (uint i = 0; i < nPaths; ++i)
                    result.Add(reader.ReadString());

                return result;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
