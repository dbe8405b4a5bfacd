/*
 * Builds revision spec strings from revision data, and maps a revision in one repository to the
 * same object in another. GetRemoteRevInfo chains through the object's GUID. The local server
 * gives the GUID for the local revision id, and the remote repository is resolved from its spec.
 * The remote server then turns that GUID into its own id, and the remote item handler returns the
 * revision info for that id.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
  public class RevisionSpecResolver
  {
    public string GetRevisionSpec(RevisionInfo info)
    {
      if (info == null)
        return string.Empty;

      // A negative changeset is written with the "sh:" prefix and the sign dropped, so -5 gives
      // "sh:5", while 12 gives "cs:12".
      if (info.Changeset < 0)
        return "sh:" + (-info.Changeset).ToString();

      return "cs:" + info.Changeset.ToString();
    }

    public static string GetRevSpecBasedOnId(RepositorySpec repSpec, long id)
    {
      // For id 42 in repository "main" on "srv:8087", this gives "rev:revid:42@rep:main@srv:8087".
      return "rev:revid:" + id.ToString() + "@rep:" + repSpec.Name +
          "@" + repSpec.Server;
    }

    public static string GetRevSpecBasedOnId(RepositorySpec repSpec, RevisionInfo revInfo)
    {
      return GetRevSpecBasedOnId(repSpec, GetRevisionId(revInfo));
    }

    public static string GetRevSpecBasedOnServerPath(
        RepositorySpec repSpec, RevisionInfo revInfo, string cmPath)
    {
      // For path "/src/a.cs" at changeset 7, this gives "rev:serverpath:/src/a.cs#cs:7@rep:"
      // followed by the name, '@' and the server.
      return "rev:serverpath:" + cmPath + "#cs:" + revInfo.Changeset.ToString() +
          "@rep:" + repSpec.Name + "@" + repSpec.Server;
    }

    public RevisionInfo GetRemoteRevInfo(
        RepositorySpec localRepSpec,
        RepositorySpec remoteRepSpec,
        RevisionInfo localRevInfo)
    {
      long localRevId = GetRevisionId(localRevInfo);

      IReplicationHandler localReplicationHandler =
          CmConnection.Get().GetReplicationHandler(localRepSpec.Server);
      System.Guid localRevGuid = localReplicationHandler.GetObjectGuid(
          localRevInfo.RepId, localRevId);

      SpecResolver remoteResolver = new SpecResolver();
      RepositoryInfo remoteRepInfo = remoteResolver.GetRepInfo(remoteRepSpec);

      IReplicationHandler remoteReplicationHandler =
          CmConnection.Get().GetReplicationHandler(remoteRepSpec.Server);

      long remoteRevId = remoteReplicationHandler.GetObjectId(
          remoteRepInfo.Id, localRevGuid);

      IItemHandler itemHandler = CmConnection.Get().GetItemHandler(remoteRepSpec.Server);
      RevisionInfo remoteRevInfo = itemHandler.GetRevisionInfo(remoteRepInfo.Id, remoteRevId);
      return remoteRevInfo;
    }

    static long GetRevisionId(RevisionInfo revInfo)
    {
      // An Id of -1 falls back to ParentId.
      if (revInfo.Id != -1)
        return revInfo.Id;

      return revInfo.ParentId;
    }
  }
}
