// STAND-IN: the lock rules of the stand-in repository server (stubs/RepositoryServer): per
// repository name, the paths whose checkout locks them (one rule a line, as the client's
// LockedFilesFilter reads them), given with --lock-rule=<repository>:<rule> at its start.
using System.Collections.Generic;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        public readonly Dictionary<string, List<string>> LockRules =
            new Dictionary<string, List<string>>();

        // "<repository>:<rule>"
        public void AddLockRule(string repositoryAndRule)
        {
            int colon = repositoryAndRule.IndexOf(':');
            string repository = repositoryAndRule.Substring(0, colon);
            string rule = repositoryAndRule.Substring(colon + 1);
            List<string> rules;
            if (!LockRules.TryGetValue(repository, out rules))
                LockRules[repository] = rules = new List<string>();
            rules.Add(rule);
        }
    }
}
