/*
 * Event kinds backed by short: Use is 0, Exception 1 and Ping 2.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public enum EventType : short
    {
        Use,
        Exception,
        Ping
    }
}
