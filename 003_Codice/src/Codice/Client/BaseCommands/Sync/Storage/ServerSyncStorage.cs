/*
 * Stores and reads a repository's sync mapping as the value of a "git-repo-sync" attribute on the
 * repository's changeset 0 on its server. Reading returns null when the attribute is not defined
 * in the repository or has no value on that changeset. Writing creates the attribute definition if
 * needed. It then serializes a mapping with the repository guid, its display spec and the given
 * URL, and applies that to changeset 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Sync;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class ServerSyncStorage
    {
        internal static SyncRepositoryMapping GetRepositorySettings(RepositoryInfo repInfo)
        {
            IAttributeHandler attHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo att = attHandler.GetAttributeInfoByName(repInfo.Id, "git-repo-sync");

            if (att == null)
                return null;

            // Only one object id is requested, so the realization for changeset 0 is element [0].
            AttributeRealizationInfo attRea = attHandler.GetAttributeRealizationForObjects(
                repInfo.Id, att.Name, new long[] { GetZeroCsetId(repInfo) })[0];

            if (attRea == null)
                return null;

            return SyncAttributeParser.Parse(attRea.Value);
        }

        internal static void SetRepositorySettings(RepositoryInfo repInfo, string gitUrl)
        {
            IAttributeHandler attHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo att = attHandler.GetAttributeInfoByName(repInfo.Id, "git-repo-sync");

            if (att == null)
            {
                att = new AttributeInfo();
                att.RepId = repInfo.Id;
                att.Name = "git-repo-sync";

                // The created attribute replaces att so its server-assigned Id is available for
                // AddAttributesToObjects below.
                att = attHandler.CreateAttribute(repInfo.Id, att);
            }

            SyncRepositoryMapping syncRepMapping = new SyncRepositoryMapping();
            syncRepMapping.RepositoryGuid = repInfo.GUID;
            syncRepMapping.RepSpecForDisplay = repInfo.GetRepSpec().ToDisplayString();
            syncRepMapping.Url = gitUrl;

            attHandler.AddAttributesToObjects(
                repInfo.Id, att.Id,
                new long[] { GetZeroCsetId(repInfo) },
                new string[] { SyncAttributeParser.Serialize(syncRepMapping) });
        }

        /// <summary>
        /// Attribute calls take object ids, so changeset number 0 is resolved to its object id
        /// here.
        /// </summary>
        private static long GetZeroCsetId(RepositoryInfo repInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            return itemHandler.GetChangesetInfo(repInfo.Id, 0).Id;
        }
    }
}
