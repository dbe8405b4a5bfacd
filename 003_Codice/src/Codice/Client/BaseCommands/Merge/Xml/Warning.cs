/*
 * Holds a keyed warning for the XML report. A plain warning serializes a single Path, while a
 * warning about a move serializes SrcPath and DstPath instead. Which form is used depends only on
 * whether a source path was stored.
 */
using System.Xml.Serialization;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class Warning
    {
        public string Key;

        string mDstPath;
        string mSrcPath;

        internal Warning()
        {
        }

        public static Warning Build(string key, string path)
        {
            return new Warning(key, path, null);
        }

        public static Warning BuildForMoved(string key, string srcPath, string dstPath)
        {
            // The arguments are reordered here: the destination goes into the path slot and the
            // source into srcPath. Example: BuildForMoved("k", "/a", "/b") serializes SrcPath "/a"
            // and DstPath "/b" with no Path.
            return new Warning(key, dstPath, srcPath);
        }

        Warning(string key, string path, string srcPath)
        {
            Key = key;
            mDstPath = path;
            mSrcPath = srcPath;
        }

        public bool ShouldSerializeDstPath()
        {
            // Both move paths are written when a source path exists. An empty source path falls
            // back to the plain Path form.
            return !string.IsNullOrEmpty(mSrcPath);
        }

        public bool ShouldSerializeSrcPath()
        {
            return !string.IsNullOrEmpty(mSrcPath);
        }

        public bool ShouldSerializePath()
        {
            return string.IsNullOrEmpty(mSrcPath);
        }

        /// <summary>
        /// Path and DstPath both read mDstPath, exposing the same value under two element names.
        /// </summary>
        public string Path
        {
            get
            {
                return mDstPath;
            }
            set
            {
                // No custom setter logic needed here,
                // just need this for deserialization
            }
        }

        public string DstPath
        {
            get
            {
                return mDstPath;
            }
            set
            {
                // No custom setter logic needed here,
                // just need this for deserialization
            }
        }

        public string SrcPath
        {
            get
            {
                return mSrcPath;
            }
            set
            {
                // No custom setter logic needed here,
                // just need this for deserialization
            }
        }
    }
}
