/*
 * Resolves a conflict by giving the destination a new name.
 */
namespace Codice.CM.Common.Merge
{
    public interface IRenameResolution
    {
        void RenameDestination(string newName);
    }
}
