/*
 * Contract for fetching cloaked rules as string lists from several scopes, one of them by
 * repository and changeset id, plus a flag for locally changed workspace rules.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface ICloakedRulesLoader
    {
        List<string> GetGlobalRules(RepositorySpec repSpec);
        List<string> GetClientRules();
        List<string> GetWorkspaceRules();
        List<string> DownloadRulesFromServer(RepositoryInfo repInfo, long csetId);
        bool AreWorkspaceRulesLocallyChanged();
    }
}
