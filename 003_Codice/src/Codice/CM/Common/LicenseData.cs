/*
 * Serializable license record with a factory that fills it, a shallow Clone and a bitmask feature
 * test. Static helpers map the stored edition number to the Edition enum and to lowercase edition
 * names, and treat a null license as no edition. LicenseReader deserializes this type from XML, so
 * its public fields form the stored layout.
 */
using System;
namespace Codice.CM.Common
{
    [Serializable]
    public class LicenseData
    {
        /// <summary>
        /// Every bit of feature must be set: Features 6 (110) enables 2 (010) but not 3 (011). A
        /// feature value of 0 always counts as enabled.
        /// </summary>
        public bool IsEnabled(Features feature)
        {
            return (Features & (long)feature) == (long)feature;
        }

        /// <summary>
        /// ClientName gets the license id in brackets in front, so id 42 and name "North" give
        /// "[42]North". GenerationDate is stamped in UTC here, and LicenseReader converts it to
        /// local time on load.
        /// </summary>
        public static LicenseData GetLicenseData(
            int licenseId,
            string clientName,
            int numberOfDays,
            DateTime expirationDate,
            Features features,
            EnumLicenseType licenseType,
            Edition edition,
            int licensedUsers,
            short floatingTimeInMinutes,
            short majorVersionSupported)
        {
            LicenseData data = new LicenseData();
            data.ClientName = String.Format("[{0}]{1}", licenseId, clientName);
            data.NumberOfDays = numberOfDays;
            data.ExpirationDate = expirationDate;
            data.GenerationDate = DateTime.UtcNow;
            data.Features = (long)features;
            data.LicenseType = licenseType;
            data.Edition = (int)edition;
            data.UserNumber = licensedUsers;
            data.FloatingLeaseTimeInMinutes = floatingTimeInMinutes;
            data.MajorVersionSupported = majorVersionSupported;
            return data;
        }

        /// <summary>
        /// All fields are value types or immutable strings, so the memberwise copy shares nothing
        /// that can change.
        /// </summary>
        public LicenseData Clone()
        {
            return (LicenseData)this.MemberwiseClone();
        }

        public int UserNumber;
        public EnumLicenseType LicenseType;
        public int Edition;
        public DateTime ExpirationDate;
        public int NumberOfDays;
        public string ClientName;
        public DateTime GenerationDate;
        public long Features;
        public short FloatingLeaseTimeInMinutes;
        public short MajorVersionSupported;
    }

    public static class LicenseEditionTypes
    {
        public static bool IsTeamEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Team;
        }

        public static bool IsEnterpriseEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Enterprise;
        }

        public static bool IsCloudEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Cloud;
        }

        public static bool IsDvcsEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Dvcs;
        }

        const string TEAM = "team";
        const string ENTERPRISE = "enterprise";
        const string CLOUD = "cloud";
        const string DVCS = "dvcs";

        /// <summary>
        /// A null license gives an empty string, and so does an edition number outside the four
        /// known values, through the default branch.
        /// </summary>
        public static string GetEditionString(LicenseData license)
        {
            if (license == null)
                return String.Empty;

            return GetEditionString(GetEditionType(license));
        }

        public static string GetEditionString(Edition edition)
        {
            switch (edition)
            {
                case Edition.Enterprise:
                    return ENTERPRISE;
                case Edition.Team:
                    return TEAM;
                case Edition.Cloud:
                    return CLOUD;
                case Edition.Dvcs:
                    return DVCS;
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// A null license makes the field access throw, and the catch turns that into Team; any
        /// other number is cast through unchanged, even one Edition doesn't name.
        /// </summary>
        public static Edition GetEditionType(LicenseData license)
        {
            try
            {
                return (Edition)license.Edition;
            }
            catch
            {
                return Edition.Team;
            }
        }
    }
}
