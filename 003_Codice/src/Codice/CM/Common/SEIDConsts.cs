/*
 * Predefined security identifiers and their display names: everybody, ungrouped users, owner and
 * system. The localized names are read from CommonTypesLocalization when the class is initialized.
 */
using Codice.Utils;

namespace Codice.CM.Common
{
    public class SEIDConsts
    {
        /// <summary>
        /// EVERYBODY_SEID_DATA is a const, so its value is available here even though it is
        /// declared below. Const values do not depend on static field order.
        /// </summary>
        public static readonly SEID EVERYBODY_SEID =
            new SEID(EVERYBODY_SEID_DATA, false);

        /// <summary>
        /// Of the four identifiers, only this one is flagged as a group.
        /// </summary>
        public static readonly SEID NOTGROUPED_USERS =
            new SEID("NOT_GROUPED_USERS", true);

        public static readonly SEID OWNER_SEID =
            new SEID("OWNER", false);

        public static readonly SEID SYSTEM_SEID =
            new SEID("SYSTEM", false);

        public static readonly string EVERYBODY_SEID_NAME = CommonTypesLocalization.GetString(
            CommonTypesLocalization.Name.EverybodyKey);

        public static readonly string EVERYBODY_SEID_SHORT_NAME = "all";

        public static readonly string NOTGROUPED_USERS_NAME = CommonTypesLocalization.GetString(
            CommonTypesLocalization.Name.NotGroupedUsersKey);

        public static readonly string OWNER_SEID_NAME = CommonTypesLocalization.GetString(
            CommonTypesLocalization.Name.OwnerKey);

        private const string EVERYBODY_SEID_DATA =
            "EVERY_USER_OR_GROUP";
    }
}
