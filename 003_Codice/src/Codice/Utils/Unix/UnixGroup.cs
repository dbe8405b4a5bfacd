namespace Codice.Utils.Unix
{
    /// <summary>
    /// Read-only snapshot of a local group (/etc/group), member names resolved eagerly
    /// from the NULL-terminated gr_mem array.
    /// </summary>
    public class UnixGroup
    {
        public readonly uint Id;
        public readonly string Name;
        public readonly string[] MemberNames;

        /// <summary>
        /// From GetLocalGroups, MemberNames is an empty array, never null, when a group lists no
        /// members.
        /// </summary>
        public UnixGroup(uint id, string name, string[] memberNames)
        {
            Id = id;
            Name = name;
            MemberNames = memberNames;
        }
    }
}
