/*
 * Hands out one lock object per server address, with addresses compared ignoring case. Each object
 * is created on first request and kept for the life of the instance, so callers that lock on it
 * serialize their work per server.
 */
using System.Collections.Generic;

namespace Codice.Client.Common
{
  public class ServerLock
  {
    public object Get(string address)
    {
      lock (mServerLocks)
      {
        if (!mServerLocks.TryGetValue(address, out object res))
        {
          res = new object();
          mServerLocks[address] = res;
        }

        return res;
      }
    }

    readonly Dictionary<string, object> mServerLocks =
      new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
  }
}
