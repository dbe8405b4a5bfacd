namespace Codice.Client.BaseCommands
{
    internal class UnixPermissions
    {
        /// <summary>
        /// Write bits for owner, group and others (0222).
        /// </summary>
        const int UNIX_WRITABLE_PERMISSIONS = 146; // --w--w--w-

        /// <summary>
        /// Clears all write bits, so a mode of 0755 (493) becomes 0555 (365).
        /// </summary>
        public static int GetItemFSProtection(int prot)
        {
            // we dont take into account write permissions from user/owner, group and others.
            int iFilter = ~UNIX_WRITABLE_PERMISSIONS;
            return prot & iFilter;
        }

        public static int GetPermissionS_IWUSR()
        {
            // Owner write bit (0200).
            return 128;
        }
    }
}
