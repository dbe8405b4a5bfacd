/*
 * Two-state merge progress as int: Processing is 0, which is also the default, and Processed is 1.
 */
namespace Codice.Client.Commands
{
    public enum MergeProgressStatus : int
    {
        Processing,
        Processed,
    }
}
