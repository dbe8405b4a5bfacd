/*
 * Exposes the source and destination xlink changes of one conflict.
 */
namespace Codice.CM.Common.Merge
{
    public interface IXlinkConflict
    {
        DiffXlinkChanged Src { get; }
        DiffXlinkChanged Dst { get; }
    }
}
