/*
 * Byte-backed marks telling whether a change fell outside a diff, inside it, or during merge
 * resolution.
 */
namespace Codice.CM.Client.Gui
{
    public enum DiffAnnotation : byte
    {
        ChangedOutsideDiff,
        ChangedInsideDiff,
        ChangedDuringMergeResolution
    }
}
