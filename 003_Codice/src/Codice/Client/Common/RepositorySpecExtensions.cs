/*
 * Formats a spec as name@server, with the server passed through ResolveServer.ToDisplayString. An
 * empty name gives null, and a missing server gives the bare name.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
  public static class RepositorySpecExtensions
  {
    public static string ToDisplayString(this RepositorySpec repSpec)
    {
      if (string.IsNullOrEmpty(repSpec.Name))
        return null;

      if (string.IsNullOrEmpty(repSpec.Server))
        return repSpec.Name;

      return repSpec.Name + '@' + ResolveServer.ToDisplayString(repSpec.Server);
    }
  }
}
