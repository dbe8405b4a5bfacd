/*
 * Maps a changed node of a check-in tree to a client path string.
 */
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.CheckIn
{
    public interface ICheckinChangedPathResolver
    {
        string GetClientPath(TreeChangedNode chg);
    }
}
