/*
 * Pauses or restarts accepting connections, or stops the network side.
 */
namespace PlasticPipe.Server
{
    public interface INetworkControl
    {
        void PauseAccept();

        void RestartAccept();

        void Stop();
    }
}
