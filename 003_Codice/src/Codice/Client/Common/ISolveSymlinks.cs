namespace Codice.Client.Common
{
    public interface ISolveSymlinks
    {
        bool IsSymlink(string path);
        string GetSymlinkTarget(string path);
    }
}
