/*
 * Describes moving a directory; the move base stores the destination as the change path and keeps
 * the source separately.
 */
namespace Codice.Foreign
{
    public class ForeignChangeDirectoryMove : ForeignChangeMove
    {
        public ForeignChangeDirectoryMove(string srcPath, string dstPath)
            : base(srcPath, dstPath)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.MoveDirectory; }
        }
    }
}
