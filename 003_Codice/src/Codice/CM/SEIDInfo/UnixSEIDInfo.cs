/*
 * Maps local Unix user and group names to numeric ids and back by scanning the lists from
 * UnixUsers and UnixGroups in order. Ids are compared and returned as decimal strings.
 */
using System;
using Codice.Utils.Unix;

namespace Codice.CM.SEIDInfo
{
    public class UnixSEIDInfo : ISEIDInfo
    {
        public string GetLocalUserName()
        {
            // Falls back to the process's Environment.UserName when no real user name is
            // available.
            string result = UnixUsers.GetRealUserName();
            if (string.IsNullOrEmpty(result))
                return Environment.UserName;

            return result;
        }

        public string GetUserNameFromID(string ID)
        {
            foreach (UnixAccount user in UnixUsers.GetLocalUsers())
            {
                // Compares decimal text, so an input of "0501" does not match id 501.
                if (user.Id.ToString() == ID)
                    return user.Name;
            }

            // An id with no match comes back unchanged, whereas the name lookups below return
            // null.
            return ID;
        }

        public string GetLocalUserID()
        {
            return UnixUsers.GetRealUserId().ToString();
        }

        public string GetUserIDFromName(string username)
        {
            foreach (UnixAccount user in UnixUsers.GetLocalUsers())
            {
                if (user.Name == username)
                    return user.Id.ToString();
            }

            return null;
        }

        public string GetGroupIDFromName(string groupName)
        {
            foreach (UnixGroup group in UnixGroups.GetLocalGroups())
            {
                if (group.Name == groupName)
                    return group.Id.ToString();
            }

            return null;
        }
    }
}
