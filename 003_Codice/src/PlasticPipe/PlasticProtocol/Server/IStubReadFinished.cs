namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// A stub calls Notify once it has read the whole request, before it calls the back end.
    /// </summary>
    public interface IStubReadFinished
    {
        void Notify();
    }
}
