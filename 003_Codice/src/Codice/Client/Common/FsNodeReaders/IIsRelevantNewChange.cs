namespace Codice.Client.Common.FsNodeReaders
{
    public interface IIsRelevantNewChange
    {
        bool Check(string path, bool isChangedEventType);
        void Enable();
        void Disable();
    }
}
