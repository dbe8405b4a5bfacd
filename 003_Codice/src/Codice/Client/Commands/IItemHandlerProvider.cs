/*
 * Contract that returns an IItemHandler for a server given as a string.
 */
using Codice.CM.Interfaces;

namespace Codice.Client.Commands
{
    public interface IItemHandlerProvider
    {
        IItemHandler GetItemHandler(string server);
    }
}
