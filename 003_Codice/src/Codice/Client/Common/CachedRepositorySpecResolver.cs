/*
 * Wraps another IRepositorySpecResolver and caches its RepositoryInfo results in a dictionary
 * keyed by RepositorySpec, so repeated lookups of the same spec reach the wrapped resolver only
 * once. Every read and write of the dictionary takes mSyncRoot. GetRepInfo's lookup and its store
 * are separate locked steps, so two threads that miss on the same spec at once can both call the
 * wrapped resolver, and the later store wins. The internal members let the provider drop one
 * entry, drop an entry by server and id, clear everything, or seed an entry without calling the
 * resolver.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
  internal class CachedRepositorySpecResolver : IRepositorySpecResolver
  {
    internal CachedRepositorySpecResolver(IRepositorySpecResolver resolver)
    {
      mResolver = resolver;
      mSolvedRepositories = new Dictionary<RepositorySpec, RepositoryInfo>();
    }

    public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
    {
      // A null spec returns before the dictionary is touched, since a dictionary cannot take a
      // null key.
      if (repSpec == null)
        return null;

      RepositoryInfo repInfo;

      if (TryGetRepositoryInfo(repSpec, out repInfo))
      {
        return repInfo;
      }

      repInfo = mResolver.GetRepInfo(repSpec);
      SetRepositoryInfo(repSpec, repInfo);
      return repInfo;
    }

    internal void ClearCache()
    {
      lock (mSyncRoot)
      {
        mSolvedRepositories.Clear();
      }
    }

    /// <summary>
    /// Removal only hits an entry whose key equals the spec rebuilt from repInfo, under
    /// RepositorySpec's own equality.
    /// </summary>
    internal void Remove(RepositoryInfo repInfo)
    {
      RepositorySpec repSpec = repInfo.GetRepSpec();

      lock (mSyncRoot)
      {
        mSolvedRepositories.Remove(repSpec);
      }
    }

    internal void RemoveByServerAndRepId(string server, RepId repId)
    {
      lock (mSyncRoot)
      {
        RepositorySpec repToRemove = null;
        // This is a linear scan over all entries. The server name is compared ignoring case, and
        // only the first matching entry is removed.
        foreach (KeyValuePair<RepositorySpec, RepositoryInfo> kp in
          mSolvedRepositories)
        {
          if (!kp.Value.Id.Equals(repId) ||
            !kp.Value.Server.Equals(server, System.StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }

          repToRemove = kp.Key;
          break;
        }

        if (repToRemove == null)
          return;

        mSolvedRepositories.Remove(repToRemove);
      }
    }

    internal void Set(RepositoryInfo repInfo)
    {
      SetRepositoryInfo(repInfo.GetRepSpec(), repInfo);
    }

    bool TryGetRepositoryInfo(
        RepositorySpec repSpec,
        out RepositoryInfo repInfo)
    {
      lock (mSyncRoot)
      {
        return mSolvedRepositories.TryGetValue(repSpec, out repInfo);
      }
    }

    void SetRepositoryInfo(
        RepositorySpec repSpec,
        RepositoryInfo repInfo)
    {
      lock (mSyncRoot)
      {
        mSolvedRepositories[repSpec] = repInfo;
      }
    }

    readonly IRepositorySpecResolver mResolver;
    readonly object mSyncRoot = new object();
    Dictionary<RepositorySpec, RepositoryInfo> mSolvedRepositories = null;
  }
}
