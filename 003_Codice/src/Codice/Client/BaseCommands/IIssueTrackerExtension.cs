/*
 * Contract returning a list of branch prefixes and a configured user.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    public interface IIssueTrackerExtension
    {
        List<string> GetBranchPrefixes();

        string GetConfiguredUser();
    }
}
