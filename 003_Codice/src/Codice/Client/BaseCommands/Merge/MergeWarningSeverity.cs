/*
 * Two levels for merge warnings: informational or a real warning.
 */
namespace Codice.Client.BaseCommands.Merge
{
    public enum MergeWarningSeverity
    {
        Info,
        Warning
    }
}
