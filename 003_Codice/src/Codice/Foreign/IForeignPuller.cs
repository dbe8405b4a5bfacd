/*
 * Disposable source that lists changesets from a start revision, optionally up to an end, writes a
 * file to disk and detects newer revisions.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignPuller : IDisposable
    {
        List<ForeignChangeset> GetRevisions(int start, int end, string path);
        List<ForeignChangeset> GetRevisions(int start, string path);
        long GetFile(ForeignChangeset changeset, string path, string outputFile);
        bool AreThereNewerRevisions(int rev);
    }
}
