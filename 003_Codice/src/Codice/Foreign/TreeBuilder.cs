/*
 * Serializes a directory node into Git tree object data and stores it through the memory builder.
 * Each child must already carry its revision as a hex SHA, which is converted to raw bytes;
 * TreeHasher guarantees this by building children first. Data is assembled in a reused 4 MB
 * buffer, and only the written length is hashed.
 */
using System.IO;
using System.Text;

using LibGit2Sharp;
using Codice.CM.Common.Serialization;

namespace Codice.Foreign
{
    public class TreeBuilder
    {
        public TreeBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(TreeForeignNode tree)
        {
            int length;
            byte[] data = GetData(tree, out length);
            return mBuilder.WriteObject(GitObjectType.Tree, data, length);
        }

        byte[] GetData(TreeForeignNode tree, out int length)
        {
            length = 0;

            // A node without children yields zero-length data, which the memory builder stores as
            // an empty tree object.
            if (tree.ChildrenCount == 0)
                return new byte[0];

            var memory = new MemoryStream(mBuffer);
            var output = new PlasticBinaryWriter(memory, Encoding.ASCII);

            // Children are sorted in place before writing, and the resulting object id depends on
            // that order.
            tree.SortChildren();
            foreach (TreeForeignNode o in tree.Children)
            {
                // Each entry is the mode and a space in ASCII, then the UTF-8 name ending in a
                // NUL, then the raw hash bytes. A non-executable file "a.txt" gives "100644
                // a.txt", a NUL, and its hash bytes.
                string modification = string.Format("{0} ",
                    GetMode(o.Type), o.Name);

                output.WriteBytes(Encoding.ASCII.GetBytes(modification));

                string filename = string.Format("{0}\0", o.Name);
                output.WriteBytes(Encoding.UTF8.GetBytes(filename));

                byte[] shaIdBytes = mConverter.GetBytesFromSha(o.Revision);
                output.WriteBytes(shaIdBytes, 0, shaIdBytes.Length);
            }

            length = output.GetWrittenBytes();

            return mBuffer;
        }

        string GetMode(TreeForeignNode.Mode mode)
        {
            switch (mode)
            {
                case TreeForeignNode.Mode.Directory:
                    return GitFsProtections.DIRECTORY_REDUCED;
                case TreeForeignNode.Mode.Link:
                    return GitFsProtections.LINK;
                case TreeForeignNode.Mode.Symlink:
                    return GitFsProtections.SYMLINK;
                case TreeForeignNode.Mode.ExecutableFile:
                    return GitFsProtections.EXECUTABLE_FILE;
                case TreeForeignNode.Mode.NonExecutableFile:
                    return GitFsProtections.NON_EXECUTABLE_FILE;
                case TreeForeignNode.Mode.NonExecutableGroupWritableFile:
                    return GitFsProtections.NON_EXECUTABLE_GROUP_WRITABLE_FILE;
            }
            // Reached for any mode without a mapping above.
            throw new ForeignSCMLocalizableException("BisyncInvalidNodeType");
        }

        byte[] mBuffer = new byte[MemoryObjectBuilder.MAX_OBJECT_SIZE + (2 << 20)]; // 2+2 = 4 Mb
        BytesConverter mConverter = new BytesConverter();
        MemoryObjectBuilder mBuilder;
    }
}
