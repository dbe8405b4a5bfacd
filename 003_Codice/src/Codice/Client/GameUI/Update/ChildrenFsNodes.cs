/*
 * Gives lazy lookup of one directory's file-system entries by child name. The first GetFsNode call
 * reads and hashes the whole directory through the FsReader, and later calls look names up in that
 * hash. A name already requested, equal under the platform path comparer, makes it read the
 * directory again first. Callers call Clear once the directory is done; it empties the entries and
 * seen names and drops the reader and path.
 */
using System.Collections.Generic;

using Codice.Client.Common;

namespace Codice.Client.GameUI.Update
{
    internal class ChildrenFsNodes
    {
        internal ChildrenFsNodes(string dirPath, FsReader reader)
        {
            mDirPath = dirPath;
            mReader = reader;
        }

        internal FsNode GetFsNode(string name)
        {
            if (!IsInitialized())
                Initialize();

            if (IsNameAlreadyProcessed(name))
                Initialize(); //by deafult the comparison is case insensitive, we need to init again

            return FsReader.FindFsNode(mNodes, name);
        }

        internal void Clear()
        {
            if (mNodes != null)
                mNodes.Clear();

            if (mAlreadyProcessed != null)
                mAlreadyProcessed.Clear();

            mReader = null;
            mDirPath = null;
        }

        /// <summary>
        /// Records each name the first time it is seen and returns true for every later request of
        /// an equal name. The set is created with the platform path comparer on first use.
        /// </summary>
        bool IsNameAlreadyProcessed(string name)
        {
            if (mAlreadyProcessed == null)
                mAlreadyProcessed = new Dictionary<string, object>(
                    PathHelper.GetPathComparer());

            if (mAlreadyProcessed.ContainsKey(name))
                return true;

            mAlreadyProcessed[name] = null;
            return false;
        }

        void Initialize()
        {
            mNodes = mReader.GetNodesHashed(mDirPath);
        }

        bool IsInitialized()
        {
            return mNodes != null;
        }

        string mDirPath;
        FsReader mReader;
        Dictionary<string, FsNode> mNodes;
        Dictionary<string, object> mAlreadyProcessed;
    }
}
