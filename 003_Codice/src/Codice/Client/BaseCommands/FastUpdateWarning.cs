/*
 * Describes a problem met while applying one item during an update: its path, the operation
 * attempted and a message. Moves use the subclass, which also keeps the source path; the base path
 * holds the destination, so DstPath and Path return the same value.
 */
using Codice.CM.Common.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateWarning
    {
        public string Path { get { return mPath; } }
        public string Message { get { return mMessage; } }
        public FastUpdateWarningOperation Operation { get { return mOperation; } }

        /// <summary>
        /// Protected so that the move subclass can expose it as DstPath.
        /// </summary>
        protected string mPath;
        private string mMessage;
        private FastUpdateWarningOperation mOperation;

        internal FastUpdateWarning(
            string path,
            FastUpdateWarningOperation operation,
            string message)
        {
            mPath = path;
            mOperation = operation;
            mMessage = message;
        }
    }

    public class FastUpdateMovedWarning : FastUpdateWarning
    {
        public string SrcPath { get { return mSrcPath; } }
        public string DstPath { get { return mPath; } }

        internal FastUpdateMovedWarning(
            string srcPath,
            string dstPath,
            string message) : base(dstPath, FastUpdateWarningOperation.Move, message)
        {
            mSrcPath = srcPath;
        }

        private string mSrcPath;
    }
}
