/*
 * Declares no members, so implementing it needs no code at all.
 */
namespace Codice.Client.BaseCommands.CheckIn
{
    public interface IPendingMergeLinksProvider
    {
    }
}
