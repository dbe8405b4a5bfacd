/*
 * Declares no members, so implementing it needs no code at all.
 */
namespace Codice.Client.BaseCommands.Differences
{
    public interface IDiffViewDataProvider
    {
    }
}
