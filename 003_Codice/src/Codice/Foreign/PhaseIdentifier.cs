/*
 * Named phases, from SyncType through the pull and push steps, including the Push_ sub-steps, to
 * Completed and Finished. Their values count up from zero.
 */
namespace Codice.Foreign
{
    public enum PhaseIdentifier
    {
        SyncType,
        Analyzing,
        ReceivingReferences,
        UpgradingMappings,
        Download,
        Downloading,
        Compressing,
        Processing,
        Checkout,
        Pull,
        Importing,
        Replay,
        Exporting,
        Packaging,
        Uploading,
        Push,
        Push_Mappings,
        Push_Objects,
        Push_Branches,
        Push_References,
        Completed,
        Finished
    }
}
