/*
 * Converts cloud server names between the form users type and the form used internally.
 * FromUserInput and its credential variant look for a Unity slug in the server name. They map that
 * slug to an organization id, first through the connection's UnityOrgCache and then through the
 * given IUnityOrgResolver, and rebuild the name with the "cloud" suffix. ToDisplayString goes the
 * other way, mapping an organization id back to a slug through the cache alone and using the
 * "unity" suffix. Null or empty input, and names in neither form, pass through unchanged.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
  public static class ResolveServer
  {
    public static string FromUserInput(
        string server, IUnityOrgResolver unityOrgResolver)
    {
      if (string.IsNullOrEmpty(server))
        return server;

      string slug;
      if (!CloudServer.TryGetUnitySlug(server, out slug))
        return server;

      string orgId = GetIdFromSlug(
          slug,
          CmConnection.Get().UnityOrgCache,
          unityOrgResolver);

      return CloudServer.BuildFullyQualifiedName(orgId, CM_SUFFIX);
    }

    public static string FromUserInputForcingCredentials(
        string server, string username, string tokenOrPassword, IUnityOrgResolver unityOrgResolver)
    {
      if (string.IsNullOrEmpty(server))
        return server;

      string slug;
      if (!CloudServer.TryGetUnitySlug(server, out slug))
        return server;

      string orgId = GetIdFromSlugForcingCredentials(
          slug,
          username,
          tokenOrPassword,
          CmConnection.Get().UnityOrgCache,
          unityOrgResolver);

      return CloudServer.BuildFullyQualifiedName(orgId, CM_SUFFIX);
    }

    public static string ToDisplayString(string server)
    {
      if (string.IsNullOrEmpty(server))
        return server;

      string orgId;
      if (!CloudServer.TryGetGenesisOrgId(server, out orgId))
        return server;

      string slug = GetSlugFromId(orgId, CmConnection.Get().UnityOrgCache);

      return CloudServer.BuildFullyQualifiedName(slug, UNITY_SUFFIX);
    }

    public static string GetIdFromSlug(
        string slug,
        IUnityOrgCache cache,
        IUnityOrgResolver unityOrgResolver)
    {
      string orgId;
      // A cache hit skips the resolver entirely. With a null resolver, an id missing from the
      // cache stays unknown and null is returned, with nothing cached.
      if (cache != null && cache.TryGetIdFromSlug(slug, out orgId))
        return orgId;

      if (unityOrgResolver == null)
        return null;

      // A resolver failure throws with the slug as argument. Only successful lookups are added to
      // the cache, so later calls for the same slug are served from it.
      if (!unityOrgResolver.TryGetIdFromSlug(slug, out orgId))
        throw new CmException(FAILED_TO_RESOLVE_ORGANIZATION, slug);
      
      if(cache != null)
        cache.AddEntry(orgId, slug);

      return orgId;
    }

    public static string GetIdFromSlugForcingCredentials(
        string slug,
        string username,
        string tokenOrPassword,
        IUnityOrgCache cache,
        IUnityOrgResolver unityOrgResolver)
    {
      string orgId;
      if (cache != null && cache.TryGetIdFromSlug(slug, out orgId))
        return orgId;

      if (unityOrgResolver == null)
        return null;

      // Same sequence as GetIdFromSlug, except that the resolver is asked with the given username
      // and token or password.
      if (!unityOrgResolver.TryGetIdFromSlugUsingCredentials(
            slug,
            username,
            tokenOrPassword,
            out orgId))
      {
        throw new CmException(FAILED_TO_RESOLVE_ORGANIZATION, slug);
      }

      if(cache != null)
        cache.AddEntry(orgId, slug);

      return orgId;
    }

    /// <summary>
    /// This never fails. Without a cache, or without a cached slug, the organization id itself is
    /// returned and ends up in the displayed name.
    /// </summary>
    public static string GetSlugFromId(string genesisOrgId, IUnityOrgCache cache)
    {
      if (cache == null)
        return genesisOrgId;

      string slug;
      if (cache.TryGetSlugFromId(genesisOrgId, out slug))
        return slug;

      return genesisOrgId;
    }

    const string CM_SUFFIX = "cloud";
    const string UNITY_SUFFIX = "unity";
    const string FAILED_TO_RESOLVE_ORGANIZATION = "CANT_RESOLVE_ORGANIZATION";
  }
}
