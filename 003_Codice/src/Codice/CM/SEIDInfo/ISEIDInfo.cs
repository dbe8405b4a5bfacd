/*
 * Declares string-based lookups between user or group names and IDs, with two supporting enums.
 */
namespace Codice.CM.SEIDInfo
{
    public enum SID_NAME_USE
    {
        /// <summary>
        /// Numbering starts at 1 and counts up, so SidTypeGroup is 2 and SidTypeComputer is 9; no
        /// member equals 0, the default value.
        /// </summary>
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer
    }

    public interface ISEIDInfo
    {
        string GetLocalUserName();

        string GetUserNameFromID(string userID);

        string GetLocalUserID();

        string GetUserIDFromName(string name);

        string GetGroupIDFromName(string name);
    }

    public enum TypeOfLDAPServer
    {
        ActiveDirectory, LDAP
    }
}
