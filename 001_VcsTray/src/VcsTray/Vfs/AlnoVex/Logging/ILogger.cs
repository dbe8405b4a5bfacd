namespace VcsTray.Vfs.AlnoVex.Logging
{
    /// <summary>
    /// Every log record reaches an implementer as one LogEntry.
    /// </summary>
    public interface ILogger
    {
        void Log(LogEntry entry);
    }
}
