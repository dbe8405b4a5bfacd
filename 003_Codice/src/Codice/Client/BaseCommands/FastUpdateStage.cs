/*
 * Values count from 0 in order: CompilingInfo is 0, Finished is 4.
 */
namespace Codice.Client.BaseCommands
{
    public enum FastUpdateStage
    {
        CompilingInfo,
        CalculatingChanges,
        ApplyingChanges,
        Cancelling,
        Finished
    }
}
