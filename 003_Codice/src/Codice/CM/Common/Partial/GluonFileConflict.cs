/*
 * Describes a file conflict inside a mount: the source and base revisions and the file's path.
 * ItemId is read from the base revision, so Base must be set.
 */
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    public class GluonFileConflict
    {
        public readonly MountPointWithPath Mount;
        public readonly RevisionInfo Source;
        public readonly RevisionInfo Base;
        public readonly string CmPath;
        public long ItemId { get { return Base.ItemId; } }

        public GluonFileConflict(
            MountPointWithPath mount,
            RevisionInfo srcRev,
            RevisionInfo baseRev,
            string cmPath)
        {
            Mount = mount;
            Source = srcRev;
            Base = baseRev;
            CmPath = cmPath;
        }
    }
}
