/*
 * Writes the full spec of any Xlink as "{writable prefix}{xlink GUID}:{name}:{root}@{changeset
 * GUID}@{repository}@{server}". When the repository or the server is relative, the matching
 * XlinkConstants marker is written in place of its real value, not beside it.
 */
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Common
{
    public static class XlinkSpecGenerator
    {
        public static string GetSpec(Xlink xlink)
        {
            string writableClause = xlink.Writable ?
                XlinkConstants.WRITABLE_XLINK : XlinkConstants.READONLY_XLINK;

            string remoteRepName = xlink.RelativeRepository ?
                XlinkConstants.RELATIVE_REPO : xlink.RepSpec.Name;

            string remoteServer = xlink.RelativeServer ?
                XlinkConstants.RELATIVE_SERVER : ResolveServer.ToDisplayString(xlink.RepSpec.Server);

            return string.Format("{0}{1}:{2}:{3}@{4}@{5}@{6}",
                writableClause,
                xlink.GUID.ToString(),
                xlink.Name,
                xlink.Root,
                xlink.ChangesetGuid.ToString(),
                remoteRepName,
                remoteServer);
        }
    }
}
