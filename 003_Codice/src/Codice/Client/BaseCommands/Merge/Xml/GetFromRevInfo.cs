/*
 * Derives XML report fields from revision info: the item kind, and the owner's display name on a
 * server.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    internal static class GetFromRevInfo
    {
        internal static ItemType GetItemTyoe(RevisionInfo revInfo)
        {
            // No revision info means the item is an xlink. Directories and symlinks map directly,
            // and any other revision type counts as File.
            if (revInfo == null)
                return ItemType.Xlink;

            switch (revInfo.Type)
            {
                case EnumRevisionType.enDirectory:
                    {
                        return ItemType.Directory;
                    }

                case EnumRevisionType.enSymLink:
                    {
                        return ItemType.Symlink;
                    }
            }

            return ItemType.File;
        }

        internal static string GetOwner(string server, RevisionInfo revInfo)
        {
            // Resolves the owner's SEID to a name on the given server; revInfo must not be null.
            return UserInfo.Get().GetNameFromSeidOnServer(server, revInfo.Owner);
        }
    }
}
