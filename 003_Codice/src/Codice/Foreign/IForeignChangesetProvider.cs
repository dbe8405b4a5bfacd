/*
 * Checks whether a commit exists and lists the latest synchronized ones by count.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignChangesetProvider
    {
        bool Exists(string commit);
        List<string> GetLatestSynchronized(int count);
    }
}
