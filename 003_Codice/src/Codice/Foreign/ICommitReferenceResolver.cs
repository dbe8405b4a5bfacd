/*
 * Maps a revision to a reference name and lists the heads to update.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface ICommitReferenceResolver
    {
        string GetReferenceName(string rev);
        IList<ForeignReference> GetHeadsToUpdate();
    }
}
