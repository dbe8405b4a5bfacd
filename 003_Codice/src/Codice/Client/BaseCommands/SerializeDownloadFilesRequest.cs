/*
 * Writes a download request as a version byte, a 32-bit path count and then each path string, the
 * layout that DeserializeDownloadFilesRequest reads back. The writer is closed even if writing
 * fails.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands
{
    public static class SerializeDownloadFilesRequest
    {
        public static void Serialize(
            Stream stream,
            List<string> paths)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

            try
            {
                writer.WriteByte(CURRENT_VERSION);

                writer.WriteUInt32((uint)paths.Count);
                foreach (string path in paths)
                    writer.WriteString(path);
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// The reader checks against this same value, and a request whose first byte differs from
        /// it is read back as an empty path list.
        /// </summary>
        internal const byte CURRENT_VERSION = 1;
    }
}
