/*
 * Resolves a spec by asking the spec's server for the repository with that name. This runs inside
 * a non-transactional call whose context is ended in finally, even when the lookup throws.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
  public class RepositorySpecResolver : IRepositorySpecResolver
  {
    public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
    {
      CmCallContext callCtx = CmConnection.Get().BeginNonTransactionCall();
      try
      {
        IRepositoryHandler repHandler =
          CmConnection.Get().GetRepositoryHandler(repSpec.Server);
        RepositoryInfo repInfo = repHandler.GetRepositoryInfo(repSpec.Name);
        // Stamps the result with the server from the spec that resolved it.
        repInfo.SetExplicitResolvedServer(repSpec.Server);
        return repInfo;
      }
      finally
      {
        CmConnection.Get().EndNonTransactionCall(callCtx);
      }
    }
  }
}
