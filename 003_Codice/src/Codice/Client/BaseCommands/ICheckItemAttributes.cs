using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// What the add builder asks about each item it adds: its kind, its protection and whether a
    /// file is binary. The disk answers for a workspace; an import answers from its changes.
    /// </summary>
    public interface ICheckItemAttributes
    {
        char GetDirectorySeparator();

        bool IsDirectory(string path);

        bool IsSymlink(string path);

        int GetItemFSProtection(string path, bool bIsDir);

        int GetItemFSProtection(FsNode node);

        string PathCombine(string path1, string path2);

        string GetFileName(string path);

        bool IsBinary(string path, bool bUseFileTypePredictor);
    }
}
