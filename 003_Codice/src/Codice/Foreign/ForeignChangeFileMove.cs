/*
 * Describes moving a file; the move base keeps the source path, while the destination becomes the
 * change path.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFileMove : ForeignChangeMove
    {
        public ForeignChangeFileMove(string srcPath, string dstPath)
            : base(srcPath, dstPath)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.MoveFile; }
        }
    }
}
