/*
 * Defines the change record that the sync pull and push sides pass between them. Each change has a
 * path, a file-protection value and a Type, and consumers switch on Type to decide what to do with
 * it. Concrete subclasses fix Type. ForeignChangeChange marks an edited file, and the abstract
 * copy and data bases add either a copy origin or the file contents. In this file only one
 * ForeignChangeChange constructor lets a caller set the protection value; every other constructor
 * passes -1.
 */
using System.IO;

namespace Codice.Foreign
{
    public abstract class ForeignChange
    {
        public abstract ForeignChangeType Type
        {
            get;
        }

        public string Path
        {
            get
            { return mPath; }
        }

        /// <summary>
        /// -1 means no protection value is known; the p4 puller also uses -1 when reading the
        /// execution attribute fails.
        /// </summary>
        public int FsProtection
        {
            get
            { return mFsProtection; }
        }

        public ForeignChange(string path, int fsProtection)
        {
            mPath = path;
            mFsProtection = fsProtection;
        }

        string mPath;
        int mFsProtection;
    }

    public class ForeignChangeChange : ForeignChange
    {
        public ForeignChangeChange(string path) : base(path, -1)
        { }

        public ForeignChangeChange(string path, int fsProtection) : base(path, fsProtection)
        { }

        public override ForeignChangeType Type
        {
            get
            { return ForeignChangeType.Change; }
        }
    }

    /// <summary>
    /// An edit whose new contents come either as an open stream or as a path to a file on disk;
    /// whichever the chosen constructor does not set stays null, and the p4 pusher reads DataPath.
    /// </summary>
    public class ForeignChangeChangeData : ForeignChangeData
    {
        public ForeignChangeChangeData(string path, Stream dataStream)
            : base(path, dataStream)
        { }

        public ForeignChangeChangeData(string path, string dataPath)
            : base(path, dataPath)
        { }

        public override ForeignChangeType Type
        {
            get
            { return ForeignChangeType.Change; }
        }
    }

    /// <summary>
    /// Records the path and revision the item was copied from; protection is always -1.
    /// </summary>
    public abstract class ForeignChangeCopy : ForeignChange
    {
        public ForeignChangeCopy(string path, string copyfrom_path, int copyfrom_rev)
            : base(path, -1)
        {
            this.copyfrom_path = copyfrom_path;
            this.copyfrom_rev = copyfrom_rev;
        }

        public string CopyfromPath
        { get { return copyfrom_path; } }

        public int CopyfromRevision
        { get { return copyfrom_rev; } }

        string copyfrom_path;
        int copyfrom_rev;
    }

    public abstract class ForeignChangeData : ForeignChange
    {
        public ForeignChangeData(string path, Stream dataStream)
            : base(path, -1)
        {
            this.dataStream = dataStream;
        }

        public ForeignChangeData(string path, string dataPath)
            : base(path, -1)
        {
            this.dataPath = dataPath;
        }

        public Stream DataStream
        {
            get
            { return dataStream; }
        }

        public string DataPath
        {
            get
            { return dataPath; }
        }

        Stream dataStream;
        string dataPath;
    }
}
