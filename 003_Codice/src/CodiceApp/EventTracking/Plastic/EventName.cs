/*
 * Event names backed by short and valued 0 to 7 in declared order; reordering them changes the
 * values.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public enum EventName : short
    {
        PlasticPing,
        PlasticException,
        PlasticFeatureUse,
        PlasticConfigureIssueTracker,
        PlasticTextFileConflict,
        PlasticBinaryFileConflict,
        PlasticSemanticFileConflict,
        PlasticDirectoryConflict
    }
}
