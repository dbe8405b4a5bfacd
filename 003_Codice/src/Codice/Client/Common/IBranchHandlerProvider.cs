using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    public interface IBranchHandlerProvider
    {
        IBranchHandler GetBranchHandler(string server);
    }
}
