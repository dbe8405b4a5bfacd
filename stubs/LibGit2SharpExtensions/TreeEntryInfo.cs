// Stand-in: one entry of a tree as a TreeIterator fills it, taken from the published
// LibGit2Sharp's TreeEntry.
namespace LibGit2Sharp
{
    public class TreeEntryInfo
    {
        public string Name { get; private set; }
        public GitObjectType Type { get; private set; }
        public ObjectId TargetId { get; private set; }
        public Mode Mode { get; private set; }
        public Mode RawMode { get; private set; }

        /// <summary>
        /// The object the entry points at; null when it is missing from the database.
        /// </summary>
        public GitObject Target
        {
            get { return mEntry.Target.IsMissing ? null : mEntry.Target; }
        }

        internal void Fill(TreeEntry entry)
        {
            mEntry = entry;
            Name = entry.Name;
            Mode = entry.Mode;
            RawMode = entry.Mode;
            TargetId = entry.Target.Id;
            Type = ToType(entry.TargetType);
        }

        static GitObjectType ToType(TreeEntryTargetType type)
        {
            switch (type)
            {
                case TreeEntryTargetType.Blob: return GitObjectType.Blob;
                case TreeEntryTargetType.Tree: return GitObjectType.Tree;
                case TreeEntryTargetType.GitLink: return GitObjectType.Commit;
            }

            return GitObjectType.Bad;
        }

        TreeEntry mEntry;
    }
}
