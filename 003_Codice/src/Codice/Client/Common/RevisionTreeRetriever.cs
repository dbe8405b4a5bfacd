/*
 * Fetches the changeset tree for a revision spec in a single server call. When the server reports
 * that call as unsupported, it falls back to resolving the spec to a revision and fetching the
 * tree by that revision's id. A spec that resolves to nothing gives null, and every other
 * exception is rethrown unchanged.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
  static class RevisionTreeRetriever
  {
    internal static TreeNode GetRevisionTree(
        RepId repId,
        RevSpec revSpec,
        IItemHandler itemHandler,
        TreeOptions options)
    {
      try
      {
        return itemHandler.GetChangesetTreeForRevisionByRevSpec(
            repId, revSpec, options);
      }
      catch (Exception ex)
      {
        if (NotSupportedMethod.IsNotSupportedMethodError(ex))
        {
          RevisionInfo revInfo =
              itemHandler.ResolveRevSpec(repId, revSpec);

          if (revInfo == null)
            return null;

          return itemHandler.GetChangesetTreeForRevision(
              repId, revInfo.Id, options);
        }

        throw;
      }
    }
  }
}
