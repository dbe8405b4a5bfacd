/*
 * Single call that returns a repository's foreign references.
 */
namespace Codice.Foreign
{
    public interface IRepositoryPuller
    {
        ForeignReferences GetRepositoryReferences();
    }
}
