using System.Security.Principal;

namespace Codice.CM.SEIDInfo
{
    public class WinSEIDInfo : ISEIDInfo
    {
        /// <summary>
        /// Strips a "DOMAIN\" prefix; names without a backslash are returned whole.
        /// </summary>
        public string GetLocalUserName()
        {
            char[] splitUserField = { '\\' };
            string completeUser = WindowsIdentity.GetCurrent().Name.ToString();
            string[] splittedUser = completeUser.Split(splitUserField);

            //the local cli user does not have a domain, so we return accordingly.
            if (completeUser.IndexOfAny(splitUserField) == -1)
                return completeUser;

            return splittedUser[1];
        }

        /// <summary>
        /// The name lookup signals failure by returning the SID itself, which triggers a retry
        /// without the domain controller.
        /// </summary>
        public string GetUserNameFromID(string userID)
        {
            string domain = NetWorkAPI.Get().DomainController;

            string result = NetWorkAPI.GetNameFromSID(userID, NetWorkAPI.Get().DomainController);
            if ((domain != null) && (result == userID))
            {
                //If the domain is unreachable and the user is local, then ask without the domain controller.
                result = NetWorkAPI.GetNameFromSID(userID, null);
            }
            return result;
        }

        public string GetLocalUserID()
        {
            return WindowsIdentity.GetCurrent().User.ToString();
        }

        /// <summary>
        /// The name lookup signals failure by returning null; with a domain controller configured,
        /// the lookup is retried locally.
        /// </summary>
        public string GetUserIDFromName(string name)
        {
            string domainController = NetWorkAPI.Get().DomainController;
            string result = NetWorkAPI.GetSIDFromName(name, domainController);

            if ((result == null) && (domainController != null))
            {
                //If the domain is unreachable and the user is local, then ask without the domain controller.
                result = NetWorkAPI.GetSIDFromName(name, null);
            }
            return result;
        }

        /// <summary>
        /// Windows resolves group and user names through the same SID lookup.
        /// </summary>
        public string GetGroupIDFromName(string name)
        {
            return GetUserIDFromName(name);
        }
    }
}
