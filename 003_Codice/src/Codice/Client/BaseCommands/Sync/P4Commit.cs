using Codice.Client.BaseCommands.Import;
using Codice.Foreign.P4;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// A commit pulled from P4. A Copied change plugs an existing revision (RevId) at Path; it
    /// needs its content uploaded only once it is marked for upload, when the revision can't be
    /// reused and the change is applied as a plain modification.
    /// </summary>
    internal class P4Commit : Commit
    {
        internal class Copied : Modified
        {
            internal long RevId;
            internal bool IsReplaced;
            internal P4RevisionSpec P4SourceRevisionSpec;

            internal void MarkForUpload()
            {
                mbNeedsUpload = true;
            }

            internal bool NeedsUpload()
            {
                return mbNeedsUpload;
            }

            public override string ToString()
            {
                return string.Format("C {0} (revid:{1})", Path, RevId);
            }

            bool mbNeedsUpload = false;
        }
    }
}
