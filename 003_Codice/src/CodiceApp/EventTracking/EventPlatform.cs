/*
 * Three platforms, valued 0 to 2 in declared order: Windows, Mac and Linux.
 */
namespace CodiceApp.EventTracking
{
    public enum EventPlatform
    {
        Windows,
        Mac,
        Linux
    }
}
