/*
 * Marks a selector switch as in progress, then as finished.
 */
namespace VcsTray.Vfs.Writable
{
    internal interface ISetSelectorProgress
    {
        void SetInProgress();
        void SetAsFinished();
    }
}
