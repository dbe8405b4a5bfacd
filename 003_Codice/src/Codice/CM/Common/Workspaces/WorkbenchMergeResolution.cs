/*
 * Fail is 0, so an uninitialized value of this enum means Fail; the other choices keep the source
 * or the destination.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum WorkbenchMergeResolution
    {
        Fail = 0,
        KeepSource = 1,
        KeepDestination = 2,
    }
}
