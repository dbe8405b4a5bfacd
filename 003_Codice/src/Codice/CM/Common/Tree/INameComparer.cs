/*
 * Decides whether two names count as the same name.
 */
namespace Codice.CM.Common.Tree
{
    public interface INameComparer
    {
        bool IsSameName(string nameA, string nameB);
    }
}
