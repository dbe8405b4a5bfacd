namespace Codice.Client.Common
{
    public interface IPlasticfsProcess
    {
        bool IsRunning();
    }
}
