/*
 * Keeps, in one lazily created instance, the set of edition capabilities still allowed. The
 * constructor calls FixCapabilities to allow every listed capability. DisableCapability then
 * clears bits, one call at a time, and CheckCapability reports whether all bits of its argument
 * are still set. Calling FixCapabilities again restores the full set.
 */
using Codice.LogWrapper;

namespace Codice.CM.ConfigureHelper
{
    public class EditionManager
    {
        public void FixCapabilities()
        {
            mAllowedCapabilities = EnumEditionCapabilities.OtherOS |
                 EnumEditionCapabilities.Selector |
                 EnumEditionCapabilities.UnlimitedUsers |
                 EnumEditionCapabilities.Extensions |
                 EnumEditionCapabilities.Permissions |
                 EnumEditionCapabilities.MainBranches |
                 EnumEditionCapabilities.FirebirdEmbedded |
                 EnumEditionCapabilities.FirebirdNotEmbedded |
                 EnumEditionCapabilities.Postgresql |
                 EnumEditionCapabilities.SqlLite |
                 EnumEditionCapabilities.SqlServer |
                 EnumEditionCapabilities.Replication |
                 EnumEditionCapabilities.MySql;
        }

        public static EditionManager Get()
        {
            if (mInstance == null)
            {
                mInstance = new EditionManager();
            }

            return mInstance;
        }

        public void DisableCapability(EnumEditionCapabilities capability)
        {
            mAllowedCapabilities = (mAllowedCapabilities & (~capability));
        }

        /// <summary>
        /// Every bit must be present: CheckCapability(SqlServer | MySql) is true only while both
        /// remain, and after DisableCapability(MySql) it is false even though SqlServer is still
        /// set.
        /// </summary>
        public bool CheckCapability(EnumEditionCapabilities capability)
        {
            return (mAllowedCapabilities & capability) == capability;
        }

        EditionManager()
        {
            FixCapabilities();
        }

        static EditionManager mInstance = null;
        EnumEditionCapabilities mAllowedCapabilities;
    }
}
