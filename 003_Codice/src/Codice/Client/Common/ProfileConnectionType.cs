namespace Codice.Client.Common
{
    public enum ProfileConnectionType
    {
        OnDemand
    }
}
