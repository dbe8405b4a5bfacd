/*
 * Product editions, numbered by position from Enterprise at 0 to Dvcs at 3.
 */
namespace Codice.CM.Common
{
    public enum Edition
    {
        Enterprise,
        Team,
        Cloud,
        Dvcs
    }
}
