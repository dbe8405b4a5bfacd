/*
 * Exposes PathHelper.IsSameName through INameComparer, so names compare under the current
 * filesystem case rule.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class NameComparer : INameComparer
    {
        public bool IsSameName(string nameA, string nameB)
        {
            return PathHelper.IsSameName(nameA, nameB);
        }
    }
}
