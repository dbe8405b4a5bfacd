/*
 * Saves a node's controlled content as a private file at the given path.
 */
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal interface ISaveControlledContentAsPrivate
    {
        void Save(Node node, string path);
    }
}
