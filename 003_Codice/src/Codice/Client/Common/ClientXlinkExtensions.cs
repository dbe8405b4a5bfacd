/*
 * Builds display strings for a ClientXlink in three forms: a parenthesized form with the numeric
 * changeset id, a compact form that takes repository and server from the repository spec's display
 * string, and a readable form that flags unresolved xlinks. The parenthesized and readable forms
 * mark a relative repository or relative server by putting the relative clause in front of its
 * name; the compact form carries no such marker.
 */
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Common
{
    public static class ClientXlinkExtensions
    {
        /// <summary>
        /// The clause keeps a space on each side, so a relative repository named main is written as
        /// " [relative] main" wherever it lands in the output.
        /// </summary>
        const string RELATIVE_CLAUSE = " [relative] ";
        const string UNRESOLVED_CLAUSE = " [unresolved]";

        /// <summary>
        /// Output shape: "(name arrows root cs: id rep:repository on: server)", where the arrows
        /// hold the writable or read-only constant between "-&gt;" marks.
        /// </summary>
        public static string GetSpecForExtensions(this ClientXlink clientXlink)
        {
            string clientSpec = clientXlink.Writable ?
                "-> " + XlinkConstants.WRITABLE + " ->" :
                "-> " + XlinkConstants.READONLY + " ->";

            string firstPart = clientXlink.RepSpec.Name;
            string secondPart = ResolveServer.ToDisplayString(clientXlink.RepSpec.Server);

            // The repository and server flags are checked separately, so either part, both or
            // neither can carry the relative clause.
            if (clientXlink.RelativeRepository)
                firstPart = RELATIVE_CLAUSE + firstPart;

            if (clientXlink.RelativeServer)
                secondPart = RELATIVE_CLAUSE + secondPart;

            return string.Format("({0} {1} {2} cs: {3} rep:{4} on: {5})",
                clientXlink.Name,
                clientSpec,
                clientXlink.Root,
                clientXlink.ChangesetId,
                firstPart,
                secondPart);
        }

        /// <summary>
        /// Gives "{writable prefix}{name}:{root}@{changeset id}@{repository spec}" and never shows
        /// the relative flags, because the repository spec's own display string supplies repository
        /// and server.
        /// </summary>
        public static string GetClientSpec(this ClientXlink clientXlink)
        {
            string writableClause = clientXlink.Writable ?
                XlinkConstants.WRITABLE_XLINK : XlinkConstants.READONLY_XLINK;

            return string.Format("{0}{1}:{2}@{3}@{4}",
                        writableClause,
                        clientXlink.Name,
                        clientXlink.Root,
                        clientXlink.ChangesetId,
                        clientXlink.RepSpec.ToDisplayString());
        }

        public static string GetReadableSpec(this ClientXlink clientXlink)
        {
            string clientSpec = clientXlink.Writable ?
                "-> " + XlinkConstants.WRITABLE : "-> " + XlinkConstants.READONLY;

            // The unresolved clause goes in before the closing arrow, so the arrows read "->
            // constant [unresolved] ->".
            if (clientXlink.IsUnresolved)
                clientSpec += UNRESOLVED_CLAUSE;

            clientSpec += " ->";

            string repositoryName = clientXlink.RepSpec.Name;
            string server = ResolveServer.ToDisplayString(clientXlink.RepSpec.Server);

            if (clientXlink.RelativeRepository)
                repositoryName = RELATIVE_CLAUSE + repositoryName;

            if (clientXlink.RelativeServer)
                server = RELATIVE_CLAUSE + server;

            // An unresolved xlink is shown by its changeset GUID; any other xlink is shown by its
            // numeric changeset id.
            string csInfo = clientXlink.IsUnresolved ?
                clientXlink.ChangesetGuid.ToString() :
                clientXlink.ChangesetId.ToString();

            return string.Format("{0} {1} {2} {3}@{4}@{5}",
                clientXlink.Name,
                clientSpec,
                clientXlink.Root,
                csInfo,
                repositoryName,
                server);
        }

    }
}
