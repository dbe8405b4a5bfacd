namespace Codice.Client.Common
{
    public enum MatchMode
    {
        Default,
        Exact,
        Extension
    }
}
