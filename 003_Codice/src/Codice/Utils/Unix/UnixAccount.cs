namespace Codice.Utils.Unix
{
    /// <summary>
    /// Read-only snapshot of a local account, as cataloged by getpwent.
    /// </summary>
    public class UnixAccount
    {
        public readonly uint Id;
        public readonly string Name;

        /// <summary>
        /// Id is pw_uid and Name is pw_name, both copied out of libc storage.
        /// </summary>
        public UnixAccount(uint id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
