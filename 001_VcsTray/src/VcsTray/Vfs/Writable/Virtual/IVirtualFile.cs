using System.IO;
using System.Security.AccessControl;

namespace VcsTray.Vfs.Writable.Virtual
{
    /// <summary>
    /// A file of the drive whose content the program makes up (selector, progress, workspace
    /// trees) rather than a revision's.
    /// </summary>
    internal interface IVirtualFile
    {
        bool ShouldGetListed();
        bool TrySetup(FileSystemRights fsRights);
        void ContentChanged();
        FileStream OpenForReading();
        FileStream OpenForWriting();
        FileStream OpenForReset();
        void CloseFile(FileStream fileStream);
    }
}
