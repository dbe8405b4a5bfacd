/*
 * Resolves a conflict by keeping either the source or the destination.
 */
namespace Codice.CM.Common.Merge
{
    public interface IKeepSrcDstResolution
    {
        void KeepSource();

        void KeepDestination();
    }
}
