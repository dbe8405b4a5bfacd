/*
 * A server-and-repository-id pair, plus an equality comparer so the pair can serve as a dictionary
 * key.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
  public readonly struct RepositoryKey
  {
    public readonly string Server;
    public readonly RepId RepId;

    public RepositoryKey(string server, RepId repId)
    {
      Server = server;
      RepId = repId;
    }
  }

  public class RepositoryKeyComparer : IEqualityComparer<RepositoryKey>
  {
    public static readonly RepositoryKeyComparer Default =
      new RepositoryKeyComparer();

    bool IEqualityComparer<RepositoryKey>.Equals(RepositoryKey x, RepositoryKey y)
    {
      // Server names match ignoring case. Hashing uses only RepId, so keys that differ only in
      // server case still hash alike, as Equals requires.
      return x.RepId.Equals(y.RepId) && x.Server.Equals(y.Server,
          StringComparison.OrdinalIgnoreCase);
    }

    int IEqualityComparer<RepositoryKey>.GetHashCode(RepositoryKey obj)
    {
      return obj.RepId.GetHashCode();
    }
  }
}
