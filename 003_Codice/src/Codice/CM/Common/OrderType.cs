namespace Codice.CM.Common
{
    /// <summary>
    /// Describes an order type
    /// </summary>
    public enum OrderType : byte
    {
        /// <summary>
        /// None is zero and means no ordering.
        /// </summary>
        None = 0,
        Asc = 1,
        Desc = 2
    }
}
