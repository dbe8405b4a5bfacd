using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Reads back what ExternalStorageDataWriter writes: the volume GUID string (Unicode)
    /// followed by a packet file record.
    /// </summary>
    public class ExternalStorageDataReader
    {
        public ExternalStorageDataReader(string file)
        {
            mStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Reads the record into data (whose buffer the caller allocates); throws when the file
        /// holds the data of another volume.
        /// </summary>
        public int Read(Guid volume, ref PacketFileReader.FileData data)
        {
            BinaryReader reader = new BinaryReader(mStream, Encoding.Unicode, true);

            Guid fileVolume = new Guid(reader.ReadString());
            if (fileVolume != volume)
            {
                throw new InvalidDataException(string.Format(
                    "The external data file holds volume {0}, not {1}", fileVolume, volume));
            }

            return PacketFileReader.ReadFileData(reader, ref data);
        }

        public void Close()
        {
            mStream.Close();
        }

        readonly Stream mStream;
    }
}
