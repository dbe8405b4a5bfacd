/*
 * Capability bits, each a distinct power of two so they combine freely; 64 and 512 have no member.
 */
using System;

namespace Codice.CM.ConfigureHelper
{
    [Flags]
    public enum EnumEditionCapabilities
    {
        OtherOS = 1,
        Selector = 2,
        UnlimitedUsers = 4,
        Extensions = 8,
        Permissions = 16,
        MainBranches = 32,
        FirebirdEmbedded = 128,
        FirebirdNotEmbedded = 256,
        Postgresql = 1024,
        SqlLite = 2048,
        SqlServer = 4096,
        Replication = 8192,
        MySql = 16384
    }
}
