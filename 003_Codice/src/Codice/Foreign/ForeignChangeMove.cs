/*
 * Base for file and directory moves. The destination is stored as the change path and the source
 * path separately. SetSourcePath can replace the source after construction, while the destination
 * stays fixed.
 */
namespace Codice.Foreign
{
    public abstract class ForeignChangeMove : ForeignChange
    {
        public ForeignChangeMove(string srcPath, string dstPath)
            : base(dstPath, -1)
        {
            mSourcePath = srcPath;
        }

        public string SourcePath { get { return mSourcePath; } }
        public string DestinationPath { get { return Path; } }

        public void SetSourcePath(string path)
        {
            mSourcePath = path;
        }

        string mSourcePath;
    }
}
