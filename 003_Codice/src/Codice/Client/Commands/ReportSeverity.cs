namespace Codice.Client.Commands
{
    public enum ReportSeverity
    {
        Warning,
        Error
    }
}
