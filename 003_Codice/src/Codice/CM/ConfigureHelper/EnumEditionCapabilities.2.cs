using System;

namespace Codice.CM.ConfigureHelper
{
    /// <summary>
    /// Different capabilities used by the license. Logging it must provide the required
    /// ones
    /// </summary>
    [Flags]
    public enum EnumEditionCapabilities
    {
        /// <summary>
        /// Windows is zero, so it is never set as a bit and HasFlag(Windows) is always true.
        /// </summary>
        Windows              =       0,
        /// <summary>
        /// The other values are single bits that can be combined, for example 2048 | 4096 is 6144.
        /// </summary>
        OtherOS              =       1,
        Selector             =       2,
        UnlimitedUsers       =       4,
        Extensions           =       8,
        Permissions          =      16,
        MainBranches         =      32,
        FirebirdEmbedded     =      64,
        FirebirdNotEmbedded  =     128,
        Postgresql           =     256,
        SqlLite              =     512,
        SqlServer            =    1024,
        Replication          =    2048,
        MySql                =    4096,
        /// <summary>
        /// Not among the capabilities that EditionManager.FixCapabilities enables.
        /// </summary>
        ShowSelectorV3       =    8192
    }
}
