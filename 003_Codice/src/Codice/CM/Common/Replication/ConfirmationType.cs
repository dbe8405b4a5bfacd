namespace Codice.CM.Common.Replication
{
    /// <summary>
    /// How a replication link between two repositories was confirmed.
    /// </summary>
    public enum ConfirmationType
    {
    }
}
