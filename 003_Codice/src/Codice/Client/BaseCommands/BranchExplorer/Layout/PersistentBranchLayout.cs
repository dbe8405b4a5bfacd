/*
 * Keeps one process-wide map from branch Guid to a manually chosen layout index and stores it in a
 * user config file, one "guid:index" line per entry. The single instance is created on the first
 * Get and reads the file then. Each Set, Clear or ClearAll rewrites the whole file from the map.
 * Reads and changes of the map are made under mSyncLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class PersistentBranchLayout
    {
        private static PersistentBranchLayout mInstance;
        private const string FILE_NAME = "branchexplorer_manuallayout.conf";

        public static PersistentBranchLayout Get()
        {
            if (mInstance == null)
                mInstance = new PersistentBranchLayout();

            return mInstance;
        }

        /// <summary>
        /// Branch id to its preallocated index; filled from the file and changed by the Set and
        /// Clear methods.
        /// </summary>
        Dictionary<Guid, int> mBranches = new Dictionary<Guid, int>();

        private PersistentBranchLayout()
        {
            LoadAllocations();
        }

        /// <summary>
        /// Returns the dictionary's live key collection, not a snapshot, so later changes show
        /// through it.
        /// </summary>
        public ICollection GetPreallocatedIds()
        {
            return mBranches.Keys;
        }

        /// <summary>
        /// Returns -1 when the branch has no stored index.
        /// </summary>
        public int GetPreallocatedIndex(Guid branchId)
        {
            lock(mSyncLock)
            {
                int result;
                if (mBranches.TryGetValue(branchId, out result))
                    return result;
            }
            return -1;
        }

        /// <summary>
        /// A branch that already has an index gets the new one, and the file is rewritten while the
        /// lock is held.
        /// </summary>
        public void SetPreallocatedIndex(Guid branchId, int index)
        {
            lock (mSyncLock)
            {
                mBranches[branchId] = index;
                SaveAllocations();
            }
        }

        /// <summary>
        /// The file is rewritten even when the id was not in the map.
        /// </summary>
        public void Clear(Guid branchId)
        {
            lock (mSyncLock)
            {
                if (mBranches.ContainsKey(branchId))
                {
                    mBranches.Remove(branchId);
                }
            }

            SaveAllocations();
        }

        public void ClearAll()
        {
            lock (mSyncLock)
            {
                mBranches.Clear();
            }

            SaveAllocations();
        }

        /// <summary>
        /// Declared after the constructor but, as a field initializer, set before the constructor
        /// body runs, so LoadAllocations can lock on it.
        /// </summary>
        object mSyncLock = new object();

        string GetConfigFullPath()
        {
            return UserConfigFolder.GetConfigFile(FILE_NAME);
        }

        /// <summary>
        /// A missing file leaves the map empty; no file is created until the first save.
        /// </summary>
        void LoadAllocations()
        {
            string location = GetConfigFullPath();
            if (!File.Exists(location))
                return;

            using (TextReader reader = new StreamReader(location))
            {
                string line = reader.ReadLine();

                lock (mSyncLock)
                {
                    while (line != null)
                    {
                        ParseLine(line);
                        line = reader.ReadLine();
                    }
                }
            }
        }

        /// <summary>
        /// Each line is an id, a colon and an index, such as a Guid followed by ":3". A bad Guid, a
        /// bad number, a missing part or a repeated id throws inside the try and is ignored. For
        /// repeated ids the first line wins.
        /// </summary>
        void ParseLine(string line)
        {
            if (line == null || line == string.Empty)
                return;

            try
            {
                string[] parts = line.Split(":".ToCharArray());
                Guid id = new Guid(parts[0]);
                int position = int.Parse(parts[1]);
                mBranches.Add(id, position);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Overwrites the file with one "guid:index" line per map entry.
        /// </summary>
        void SaveAllocations()
        {
            using (TextWriter writer = new StreamWriter(GetConfigFullPath(), false))
            {
                foreach (Guid id in mBranches.Keys)
                {
                    writer.WriteLine(String.Format("{0}:{1}",
                        id.ToString(),
                        mBranches[id].ToString()));
                }
            }
        }
    }
}
