using System.IO;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    /// <summary>
    /// Converts the line endings of downloaded data for one text encoding.
    /// </summary>
    public interface IEolConverter
    {
        void Convert(byte[] data, int dataLength, Stream writer);

        void Flush(Stream writer, out byte[] flushedData, out int flushedDataLength);
    }
}
