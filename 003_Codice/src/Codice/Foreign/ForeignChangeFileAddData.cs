/*
 * Describes adding a file whose content comes with the change, either as a stream or as a data
 * path, and reports the same add-file type as the plain file add.
 */
using System;
using System.IO;

namespace Codice.Foreign
{
    public class ForeignChangeFileAddData : ForeignChangeData
    {
        public ForeignChangeFileAddData(string path, Stream dataStream)
            : base(path, dataStream)
        {
        }

        public ForeignChangeFileAddData(string path, string dataPath)
            : base(path, dataPath)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.AddFile; }
        }
    }
}
