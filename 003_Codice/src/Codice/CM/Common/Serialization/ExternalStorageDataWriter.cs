/////////////////////////////////////////
//
//  Clase que escribe los datos externos a un fichero (equivalente al .bin)
//
/////////////////////////////////////////
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    public class ExternalStorageDataWriter
    {
        public ExternalStorageDataWriter(string file)
        {
            // FileMode.CreateNew makes this fail when the file already exists.
            mStream = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
        }

        public ExternalStorageDataWriter(Stream stream)
        {
            mStream = stream;
        }

        /// <summary>
        /// Each call appends the volume as a UTF-16 string followed by one file record in
        /// PacketFileReader's layout; the binary writer is not closed, so the stream stays open
        /// until Close.
        /// </summary>
        public void WriteData(
            Guid volume,
            int size,
            PacketFileReader.FileData data)
        {
            PlasticBinaryWriter mBWriter = new PlasticBinaryWriter(mStream, Encoding.Unicode);
            mBWriter.WriteString(volume.ToString());
            PacketFileReader.WriteFileData(data, size, mBWriter);
        }

        public void Close()
        {
            mStream.Close();
        }

        Stream mStream = null;
    }
}
