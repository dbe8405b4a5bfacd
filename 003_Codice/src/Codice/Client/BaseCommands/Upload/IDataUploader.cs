using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Upload
{
    public interface IDataUploader
    {
        long GetUploadedSize();

        CurrentUploadBlock GetCurrentUploadBlock();

        void WaitForFinish();
    }
}
