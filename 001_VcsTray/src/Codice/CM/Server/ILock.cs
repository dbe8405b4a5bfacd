namespace Codice.CM.Server
{
    /// <summary>
    /// A lock that one holder takes at a time: within the process (StandardMemoryLock) or
    /// across processes (MultiInstanceLock).
    /// </summary>
    public interface ILock
    {
        void Acquire();
        bool TryAcquire(int millisecondsTimeout);
        void Release();
    }
}
