using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.Client.Common;

namespace VcsTray.Vfs.Writable
{
    // One application (Maya or 3dsMax) may save using a temporary name and rename once the save is done.
    // It may also create metadata files associated to the temporary name and rename (copy) then to the original
    // name once the metadata is done.
    //
    // But the reality is more complicated than that. For instance: in the case of Maya, there are multiple
    // sequence of moves from a temporary name to the same original name, like this (real example):
    //
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~5 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~6 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~7 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~8 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~9 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    // %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb~10 -> %WORKSPACE%\Assets\CircusTruck\CircusTruck_mesh.mb
    //
    // Each time a 'Move' file is notified by PlasticFS, this class will detect it if it was a special edit, and
    // will move the Node from the temporary name node to the final destination node only in case the move was
    // valid (see SpecialEditNames for details), and will remove the temporary name name on invalid moves.
    //
    // On top of this, this class also maintains a timer for each edited candidates. Once the timer expires, it
    // will 'finish' the special edit by adding the node to the pending-to-save list.
    // Timers are reset every time a 'Close Modified' is notified, since these close events may occur before
    // the Move that finishes the edit candidate.
    // All timers are canceled when a 'Close NonModified' is notified for a candidate.
    //
    internal class SpecialEditMovedCandidates
    {
        /// <summary>
        /// Looks up the candidate registered for a temporary source name and returns its latest
        /// valid destination. A hit also refreshes the last access time, so the cleanup timer keeps
        /// the entry alive. It returns false when the destination was cleared by an undo move.
        /// </summary>
        internal bool TryGetDestinationFromLastSource(
            string source,
            out string destination)
        {
            SpecialEditMovedCandidates.Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
            {
                destination = null;
                return false;
            }

            candidate.UpdateLastAccess();
            destination = candidate.Destination;
            return destination != null;
        }

        // Sometimes, the invalid last move that is used to register the working file in
        // TryGetDestinationFromLastSource is back in the source file instead of
        // waiting really for a valid destination.
        // That happens with some programs, like Maya, moving back the writed file from
        // the tmp to the destination, but at the last operation in the sequence.
        // This arises that the last move was registered as destination file, and then
        // we need to unregister such destination file.
        // This method removes the candidate using the destination as key.
        internal void TryDeleteByDestination(string destination)
        {
            SpecialEditMovedCandidates.Candidate candidate;
            if (!mSourceByDestination.TryRemove(destination, out candidate))
                return;

            RemoveCandidate(candidate, mSourceByDestination, mDestinationBySource);
        }

        /// <summary>
        /// Removes the candidate keyed by source and also drops its destination entry, so the two
        /// maps stay consistent.
        /// </summary>
        internal void TryDeleteBySource(string source)
        {
            SpecialEditMovedCandidates.Candidate candidate;
            if (!mDestinationBySource.TryRemove(source, out candidate))
                return;

            RemoveCandidate(candidate, mSourceByDestination, mDestinationBySource);
        }

        /// <summary>
        /// Returns false with a zero elapsed time when the source has no candidate. Callers must
        /// not treat that as zero time since the last edit.
        /// </summary>
        internal bool TryGetElapsedTimeSinceLastEditTryBySourcePath(
            string source,
            out TimeSpan elapsed)
        {
            SpecialEditMovedCandidates.Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
            {
                elapsed = TimeSpan.Zero;
                // This happens often. For example, writing a file from Photoshop,
                // or moving a file from Explorer on top of a working one
                // will produce a Close Modified even if there is no SE candidate.
                return false;
            }

            candidate.UpdateLastAccess();
            elapsed = candidate.GetElapsedTimeSinceLastEditTry();
            return true;
        }

        /// <summary>
        /// Does nothing when the source has no candidate. Otherwise it records the edit try time,
        /// which only ever moves forward (see Candidate.UpdateLastEditTry).
        /// </summary>
        internal void UpdateLastEditTryTrimeBySourcePath(
            string source, DateTime editTryTime)
        {
            SpecialEditMovedCandidates.Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
                return;

            candidate.UpdateLastAccess();
            candidate.UpdateLastEditTry(editTryTime);
        }

        /// <summary>
        /// Only srcPath and dstPath are stored as keys. srcName and dstName only decide whether the
        /// move is a valid special edit direction.
        /// </summary>
        internal void RegisterMove(string srcPath, string dstPath, string srcName, ReadOnlySpan<char> dstName)
        {
            SpecialEditMovedCandidates.Candidate candidate;

            if (!SpecialEditNames.IsValidSourceAndDestination(srcName, dstName))
            {
                // In case we are reverting a special edit (move) we need to remove that sequence info
                // because it's a manual revert (ex: user pressed undo in the explorer) and there will never be
                // a "close" event to trigger the removal. If we don't, when the user edits again and saves, it will
                // trigger the special edit move, but since it was already registered, the move to version controlled nodes
                // will never happen.
                // This is the reason because some users were editing files with Blender, saving it, undoing, 
                // saving again (in a loop), but the destination was not being updated.
                if (!IsUndoingAPreviousMove(srcPath, dstPath, mSourceByDestination, out candidate))
                    return;

                candidate.UpdateLastAccess();
                // The candidate stays in mDestinationBySource with a null destination, so
                // TryGetDestinationFromLastSource returns false until a new valid move sets one.
                RemoveCandaditeByDestination(candidate, mSourceByDestination);
                candidate.Destination = null;
                return;
            }

            // first move of a new candidate, which will be what we want to return in the future
            // is we get the final move
            SpecialEditMovedCandidates.Candidate newCandidate =
                new SpecialEditMovedCandidates.Candidate(
                    srcPath, dstPath);

            // TryAdd decides atomically which thread creates the candidate for this source. Losing
            // threads fall through and update the existing candidate instead.
            if (mDestinationBySource.TryAdd(srcPath, newCandidate))
            {
                // first move of a candidate. This line will be reached, for instance, in the example
                // detailed in the class comment, only for the first save
                mSourceByDestination[dstPath] = newCandidate;
                RemoveCandidateWhenOld(newCandidate, mSourceByDestination, mDestinationBySource);
                return;
            }

            // Reached when TryAdd failed but the entry has already gone, because a timer or a
            // delete removed it in between.
            if (!mDestinationBySource.TryGetValue(srcPath, out candidate))
            {
                // retry, since between the failed TryAdd call above and the mDestinationBySource[source] = newCandidate
                // it may take a while and some other thread can enter into the RemoveCandidateWhenOld call
                mDestinationBySource[srcPath] = newCandidate;
                mSourceByDestination[dstPath] = newCandidate;
                RemoveCandidateWhenOld(newCandidate, mSourceByDestination, mDestinationBySource);
                return;
            }

            // second or later move of a candidate. This line will be reached, for instance, in the example
            // detailed in the class comment
            candidate.UpdateLastAccess();
            // A later valid move from the same source replaces the destination, and the newest
            // dstPath is the one reported. The old destination key is not removed here.
            candidate.Destination = dstPath;
            mSourceByDestination[dstPath] = candidate; // update destination
        }

        /// <summary>
        /// True only when the move goes from a name that was registered as a destination back to
        /// that candidate's source, for example mb.tmp -&gt; mb after mb -&gt; mb.tmp.
        /// </summary>
        static bool IsUndoingAPreviousMove(
            string source,
            string destination,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> sourceByDestination,
            out SpecialEditMovedCandidates.Candidate previousMove)
        {
            // Check if the move being done is in fact moving backs to the original name
            // In this case, we need to clean the candidate to avoid future events
            // to catch this wrong moved candidate
            if (!sourceByDestination.TryGetValue(source, out previousMove))
                return false;

            // Compares paths with the same path comparer the dictionaries use, so case rules match
            // the lookups.
            return PathHelper.GetPathComparer().Equals(previousMove.Source, destination);
        }

        // The candidate is removed after the removeWhenOld the timer expires without updating
        // the last access time
        static void RemoveCandidateWhenOld(
            SpecialEditMovedCandidates.Candidate candidate,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> sourceByDestination,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> destinationBySource)
        {
            // Every 100000 ms (100 s) it checks whether the candidate was touched during that
            // period. If not, the candidate is removed; otherwise the check is rescheduled. A
            // candidate that is accessed often can therefore live indefinitely.
            Task.Delay(100000).ContinueWith(t =>
            {
                if (candidate.GetElapsedTimeSinceLastAccess().TotalMilliseconds >= 100000)
                {
                    RemoveCandidate(candidate, sourceByDestination, destinationBySource);
                    return;
                }

                RemoveCandidateWhenOld(candidate, sourceByDestination, destinationBySource);
            });
        }

        static void RemoveCandidate(
            SpecialEditMovedCandidates.Candidate candidate,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> sourceByDestination,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> destinationBySource)
        {
            // The candidate may be being used in parallel. For instance, uploading it to the server.
            // Removing is not enough, because the work that is still in progress may need to
            // TryAdd a new one - so we would get duplicates (#25025 & #64658@br:/main)
            // The source entry is removed only while it still holds this candidate, so a
            // newer candidate that replaced this one under the same source is kept.
            ((ICollection<KeyValuePair<string, SpecialEditMovedCandidates.Candidate>>)destinationBySource).Remove(
                new KeyValuePair<string, SpecialEditMovedCandidates.Candidate>(candidate.Source, candidate));
            RemoveCandaditeByDestination(candidate, sourceByDestination);
        }

        static void RemoveCandaditeByDestination(
            SpecialEditMovedCandidates.Candidate candidate,
            ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> sourceByDestination)
        {
            // Destination is volatile and may be set to null concurrently, so it is read once into
            // a local.
            string dstPath = candidate.Destination;

            if (dstPath == null)
                return; // This may happen if we got a move in an invalid direction. No entry is added.

            ((ICollection<KeyValuePair<string, SpecialEditMovedCandidates.Candidate>>)sourceByDestination).Remove(
                new KeyValuePair<string, SpecialEditMovedCandidates.Candidate>(dstPath, candidate));
        }

        /// <summary>
        /// Shared by both maps. The tick fields use Interlocked because timers and file system
        /// callbacks touch the same instance from different threads.
        /// </summary>
        class Candidate
        {
            internal readonly string Source;
            internal volatile string Destination;

            long mLastAccessTicks;
            long mLastEditTryTicks;

            internal void UpdateLastAccess()
            {
                System.Threading.Interlocked.Exchange(ref mLastAccessTicks, DateTime.UtcNow.Ticks);
            }

            internal void UpdateLastEditTry(DateTime editTryTime)
            {
                // Keeps mLastEditTryTicks monotonic: an older or equal time is ignored. If another
                // thread wins the CompareExchange, this value is dropped rather than retried.
                long oldLastEditTryTicks = System.Threading.Interlocked.Read(ref mLastEditTryTicks);
                long tryTicks = editTryTime.Ticks;
                if (oldLastEditTryTicks >= tryTicks)
                    return;

                System.Threading.Interlocked.CompareExchange(ref mLastEditTryTicks,
                    tryTicks, oldLastEditTryTicks);
            }

            internal TimeSpan GetElapsedTimeSinceLastAccess()
            {
                return new TimeSpan(
                    DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref mLastAccessTicks));
            }

            /// <summary>
            /// mLastEditTryTicks starts at 0, so before any UpdateLastEditTry the elapsed time is
            /// roughly the whole time since year 1.
            /// </summary>
            internal TimeSpan GetElapsedTimeSinceLastEditTry()
            {
                return new TimeSpan(
                    DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref mLastEditTryTicks));
            }

            internal Candidate(string src, string dst)
            {
                Source = src;
                Destination = dst;
                // The access time starts at creation so the first cleanup check measures from the
                // first move.
                mLastAccessTicks = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Both maps use the platform path comparer, so keys differing only in ways the comparer
        /// ignores map to the same candidate.
        /// </summary>
        readonly ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> mSourceByDestination
            = new ConcurrentDictionary<string, Candidate>(PathHelper.GetPathComparer());
        readonly ConcurrentDictionary<string, SpecialEditMovedCandidates.Candidate> mDestinationBySource
            = new ConcurrentDictionary<string, Candidate>(PathHelper.GetPathComparer());
    }
}
