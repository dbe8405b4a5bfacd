/*
 * Creates file readers and writers with fixed sharing rules. Readers open existing files read-only
 * and still let other handles write to or delete the file, while writers only allow others to
 * read.
 */
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class StreamBuilder
    {
        internal static StreamReader BuildStreamReader(string path)
        {
            // The reader owns the FileStream and disposes it along with itself.
            return (new StreamReader(BuildReadFileStream(path)));
        }

        internal static StreamWriter BuildAppendedStreamWriter(string path)
        {
            // Append creates the file if it does not exist and positions writes at its end.
            return new StreamWriter(BuildWritingFileStream(path, FileMode.Append));
        }

        internal static StreamWriter BuildOverwrittenStreamWriter(string path)
        {
            // Create truncates an existing file, so earlier content is lost.
            return new StreamWriter(BuildWritingFileStream(path, FileMode.Create));
        }

        internal static FileStream BuildReadFileStream(string path)
        {
            // FileMode.Open throws FileNotFoundException when the file is missing, rather than
            // creating it.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        internal static FileStream BuildWritingFileStream(string path, FileMode mode)
        {
            // FileShare.Read lets readers open the file while it is being written, but a second
            // writer on the same path fails.
            return new FileStream(path, mode, FileAccess.Write, FileShare.Read);
        }
    }
}
