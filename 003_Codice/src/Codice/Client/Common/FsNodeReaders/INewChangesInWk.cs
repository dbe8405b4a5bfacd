namespace Codice.Client.Common.FsNodeReaders
{
    public interface INewChangesInWk
    {
        bool Detected();
    }
}
