namespace VcsTray.Vfs.AlnoVex.Logging
{
    /// <summary>
    /// Values rise with severity: Debug is 0 and Fatal is 4.
    /// </summary>
    public enum LoggingEventType
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
