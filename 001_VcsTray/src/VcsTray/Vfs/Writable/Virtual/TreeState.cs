/*
 * Tracks whether the in-memory workspace tree or its backing file holds the latest version. Each
 * transition ignores events that don't apply to the current state. It has no locking of its own.
 */
namespace VcsTray.Vfs.Writable.Virtual
{
    internal class TreeState
    {
        public enum State
        {
            FileNotCreated,
            PendingChangesInMemory,
            NeedsReadingFromFile,
            UpToDate
        }

        public State CurrentState { get { return mCurrentState; } }

        /// <summary>
        /// FileNotCreated counts as needing a write, so the first write after creation serializes
        /// the full tree.
        /// </summary>
        public bool NeedsWritingToFile()
        {
            return CurrentState == State.PendingChangesInMemory ||
                CurrentState == State.FileNotCreated;
        }

        public void OnFileCreated()
        {
            if (mCurrentState == State.FileNotCreated)
            {
                mCurrentState = State.PendingChangesInMemory;
            }
        }

        public void OnFileChangedByClient()
        {
            mCurrentState = State.NeedsReadingFromFile;
        }

        /// <summary>
        /// Example: after a client edit (NeedsReadingFromFile), a memory change is dropped until
        /// the file has been read and the state becomes UpToDate. Only then can a later memory
        /// change move it to PendingChangesInMemory.
        /// </summary>
        public void OnChangedInMemory()
        {
            if (mCurrentState == State.NeedsReadingFromFile ||
                mCurrentState == State.FileNotCreated)
                return;

            mCurrentState = State.PendingChangesInMemory;
        }

        public void OnFileReadByPlasticFs()
        {
            if (mCurrentState == State.NeedsReadingFromFile)
                mCurrentState = State.UpToDate;
        }

        public void OnFileWrittenByPlasticFs()
        {
            if (NeedsWritingToFile())
                mCurrentState = State.UpToDate;
        }

        State mCurrentState = State.FileNotCreated;
    }
}
