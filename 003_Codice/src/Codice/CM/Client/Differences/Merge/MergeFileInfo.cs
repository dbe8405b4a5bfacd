using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// One contributor of a merge or diff: the file on disk, the name to show for it, the
    /// encoding to read it with and its file-system protection.
    /// </summary>
    public class MergeFileInfo
    {
        public string FileName;
        public string SymbolicName;
        public Encoding Encoding;
        public int FsProtection = -1;
    }
}
