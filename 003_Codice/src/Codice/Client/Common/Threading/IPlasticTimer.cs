namespace Codice.Client.Common.Threading
{
    public interface IPlasticTimer
    {
        void Start();
        void Stop();
    }
}
