// STAND-IN: the security calls of the stand-in repository server (stubs/RepositoryServer): users
// and their names, passwords, administrators, access tokens and their allowlist, owners and
// ACLs. An object's ACL holds its own entries and inherits the ACL of its parent (repository
// object -> repository -> server) unless the inheritance was cut or set to another object. The
// licence server stand-in always refuses: activating, deactivating and listing licensed users.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Codice.CM.Common;
using Codice.Utils;

namespace Stubs.RepositoryServer
{
    partial class SecurityHandler
    {
        // The stand-in keeps no secured paths, so no tree's security ever changed: 0 ticks, never.
        public long GetLastTreesSecurityModifiedTime(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            lock (mStore)
                mStore.GetRepository(repId);
            return 0;
        }

        public SEID GetSEID(uint orgId, string userName, string password, SEID user,
            string clientMachine, short clientBuildNumber)
        {
            lock (mStore)
            {
                AccessTokenInfo token;
                lock (mStore.AccessTokens)
                {
                    if (password != null && mStore.AccessTokens.TryGetValue(password, out token)
                        && token.ExpirationUtcTimeStamp > DateTime.UtcNow)
                        return new SEID(token.Owner.Data, false, password);
                }

                string known;
                if (userName == null || !mStore.Users.TryGetValue(userName, out known))
                    throw new CmUserUnknownException(userName);
                string cipher = CryptoServices.GetOneWayCipherPassword(known, false);
                if (password != known && password != cipher)
                    throw new CmInvalidPasswordException();
                return new SEID(userName, false, cipher);
            }
        }

        public string GetNameFromSEID(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            lock (mStore)
                return NameOf(seid);
        }

        public string[] GetNamesFromSEIDs(uint orgId, SEID[] seids, SEID user, string clientMachine)
        {
            lock (mStore)
                return Array.ConvertAll(seids, NameOf);
        }

        public SEID GetSEIDFromName(uint orgId, string name, bool bIsGroup, SEID user,
            string clientMachine)
        {
            lock (mStore)
                return !bIsGroup && mStore.Users.ContainsKey(name) ? new SEID(name, false) : null;
        }

        public SecurityMember[] GetSecurityMembers(uint orgId, string pattern, SEID user,
            string clientMachine)
        {
            return GetUsers(orgId, pattern, user, clientMachine);
        }

        public SecurityMember[] GetUsers(
            uint orgId, string pattern, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<SecurityMember> result = new List<SecurityMember>();
                foreach (string name in mStore.Users.Keys)
                {
                    if (string.IsNullOrEmpty(pattern)
                        || name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        result.Add(new SecurityMember(name, false));
                }
                result.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                return result.ToArray();
            }
        }

        // The server keeps no groups.
        public SecurityMember[] GetGroups(
            uint orgId, string pattern, SEID user, string clientMachine)
        {
            return new SecurityMember[0];
        }

        public SecurityMember[] GetGroupMembers(uint orgId, string name,
            bool solveGroupMembersRecursively, SEID user, string clientMachine)
        {
            throw new CmException("SECURITY_GROUP_UNKNOWN", name);
        }

        public void ChangeUserPassword(uint orgId, string oldPassword, string newPassword,
            SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                string known = mStore.Users[user.Data];
                if (oldPassword != CryptoServices.GetOneWayCipherPassword(known, false)
                    && oldPassword != CryptoServices.GetOneWayCipherPassword(known, true))
                    throw new CmException("SECURITY_INVALID_PASSWORD");
                mStore.Users[user.Data] = newPassword;
            }
        }

        public SEID[] GetActiveUsers(uint orgId, SEID user, string clientMachine)
        {
            throw new CmException("LICENSE_NOT_FOUND");
        }

        public SEID[] GetInactiveUsers(uint orgId, SEID user, string clientMachine)
        {
            throw new CmException("LICENSE_NOT_FOUND");
        }

        // No licence, so no seat to give and nobody active.
        public void ActivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            throw new CmException("USERS_EXCEEDED");
        }

        public void DeactivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            throw new CmException("DEACTIVATE_USER_NOT_IN_LICENSE_LIST", seid.Data);
        }

        public AccessTokenInfo CreateAccessToken(uint orgId, string description,
            TimeSpan? lifetime, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                if (!mStore.AccessTokenAllowlist.Contains(SEIDConsts.EVERYBODY_SEID)
                    && !mStore.AccessTokenAllowlist.Contains(new SEID(user.Data, false)))
                    throw new CmException("SECURITY_CANT_CREATE_ACCESS_TOKEN");

                AccessTokenInfo token = new AccessTokenInfo();
                token.Id = Guid.NewGuid();
                token.Owner = new SEID(user.Data, false);
                token.Description = description;
                token.UtcTimeStamp = DateTime.UtcNow;
                token.ExpirationUtcTimeStamp = lifetime.HasValue
                    ? token.UtcTimeStamp + lifetime.Value : DateTime.MaxValue;
                token.LastUseUtcTimeStamp = DateTime.MinValue;

                lock (mStore.AccessTokens)
                    mStore.AccessTokens.Add(
                        "TOKEN" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), token);
                return token;
            }
        }

        public List<AccessTokenInfo> ListAccessTokens(uint orgId, ListAccessTokensOptions options,
            SEID user, string clientMachine)
        {
            lock (mStore)
            lock (mStore.AccessTokens)
            {
                List<AccessTokenInfo> result = new List<AccessTokenInfo>();
                foreach (AccessTokenInfo token in mStore.AccessTokens.Values)
                {
                    if (options == ListAccessTokensOptions.AllUsers
                        || token.Owner.Data == user.Data)
                        result.Add(token);
                }
                result.Sort((a, b) => a.UtcTimeStamp.CompareTo(b.UtcTimeStamp));
                return result;
            }
        }

        public SEID RevealAccessToken(uint orgId, Guid accessTokenId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                string secret = FindOwnToken(accessTokenId, user);
                return new SEID(user.Data, false, secret);
            }
        }

        // The owner's token, or another user's for an administrator (cm accesstoken admin revoke).
        public void RevokeAccessToken(uint orgId, Guid accessTokenId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                string secret = FindOwnToken(accessTokenId, IsAdministrator(user) ? null : user);
                lock (mStore.AccessTokens)
                    mStore.AccessTokens.Remove(secret);
            }
        }

        public bool IsAdministrator(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            lock (mStore)
                return IsAdministrator(seid);
        }

        // The server's owner, or a user whom the server's ACL grants changing permissions.
        bool IsAdministrator(SEID seid)
        {
            if (mStore.ServerInfo.Owner != null && mStore.ServerInfo.Owner.Data == seid.Data)
                return true;
            Permission perm = new Permission();
            foreach (AclEntry entry in OwnAcl(mStore.ServerInfo).Entries)
            {
                if (entry.Seid.Data == seid.Data || entry.Seid.Equals(SEIDConsts.EVERYBODY_SEID))
                    perm.Merge(entry.Perm);
            }
            return mStore.Users.ContainsKey(seid.Data) && perm.Check(Permissions.chgperm);
        }

        public void AddSeidsToAccessTokenAllowlist(uint orgId, List<SEID> seids, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                foreach (SEID seid in seids)
                {
                    if (mStore.AccessTokenAllowlist.Contains(SEIDConsts.EVERYBODY_SEID))
                        throw new CmException("ACCESS_TOKENS_ALLOWED_FOR_ALL_USERS");
                    if (!mStore.AccessTokenAllowlist.Contains(seid))
                        mStore.AccessTokenAllowlist.Add(new SEID(seid.Data, seid.IsGroup));
                }
            }
        }

        public void RemoveSeidsFromAccessTokenAllowlist(uint orgId, List<SEID> seids, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                foreach (SEID seid in seids)
                {
                    if (!mStore.AccessTokenAllowlist.Remove(seid))
                        throw new CmException("ACCESS_TOKENS_SEID_NOT_PRESENT_IN_ALLOWLIST");
                }
            }
        }

        public List<SEID> GetAccessTokenAllowlist(uint orgId, SEID user, string clientMachine)
        {
            lock (mStore)
                return new List<SEID>(mStore.AccessTokenAllowlist);
        }

        public long SetOwner(uint orgId, ObjectInfo obj, SEID owner, Guid trId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                ObjectInfo stored = StoredObject(obj);
                if (stored == null)
                    throw new CmException("SECURITY_OBJECT_DOESNT_HAVE_ACL");
                stored.Owner = new SEID(owner.Data, owner.IsGroup);
                return 0;
            }
        }

        public void CalculateAcl(uint orgId, ObjectInfo obj, Guid trId, SEID user,
            string clientMachine, out AclInfo aclInfo, out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            lock (mStore)
            {
                ObjectInfo stored = StoredObject(obj) ?? obj;
                aclInfo = BuildAcl(stored, new List<string>());

                Dictionary<SEID, Permission> merged = new Dictionary<SEID, Permission>();
                for (AclInfo acl = aclInfo; acl != null;
                     acl = acl.Inheritance == null ? null : acl.Inheritance[0])
                {
                    foreach (AclEntry entry in acl.Entries)
                    {
                        Permission perm;
                        if (!merged.TryGetValue(entry.Seid, out perm))
                            merged[entry.Seid] = perm = new Permission();
                        perm.Merge(entry.Perm);
                    }
                }
                List<AclEntry> result = new List<AclEntry>();
                foreach (KeyValuePair<SEID, Permission> pair in merged)
                    result.Add(new AclEntry { Seid = pair.Key, Perm = pair.Value });
                calculatedPermissions = result.ToArray();

                bIsOwner = stored.Owner != null && stored.Owner.Data == user.Data;
            }
        }

        public void SetPermissions(uint orgId, ObjectInfo obj, SEID seid, Permissions granted,
            Permissions denied, Permissions overrideGranted, Permissions overrideDenied,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                AclInfo acl = OwnAcl(StoredObject(obj) ?? obj);
                List<AclEntry> entries = new List<AclEntry>(acl.Entries);
                entries.RemoveAll(e => e.Seid.Equals(seid));

                AclEntry entry = new AclEntry();
                entry.Seid = new SEID(seid.Data, seid.IsGroup);
                entry.Perm.Granted = granted;
                entry.Perm.Denied = denied;
                entry.Perm.OverrideGranted = overrideGranted;
                entry.Perm.OverrideDenied = overrideDenied;
                entries.Add(entry);
                acl.Entries = entries.ToArray();
            }
        }

        public void RemovePermissions(uint orgId, ObjectInfo obj, SEID seid, Guid trId,
            SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                AclInfo acl = OwnAcl(StoredObject(obj) ?? obj);
                List<AclEntry> entries = new List<AclEntry>(acl.Entries);
                if (entries.RemoveAll(e => e.Seid.Equals(seid)) == 0)
                    throw new CmException("SECURITY_SEID_NOT_IN_ACL_CANT_REMOVE");
                acl.Entries = entries.ToArray();
            }
        }

        public void RemoveInheritance(uint orgId, ObjectInfo obj, bool bCopy, Guid trId,
            SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                ObjectInfo stored = StoredObject(obj) ?? obj;
                AclInfo acl = OwnAcl(stored);
                if (bCopy)
                {
                    List<AclEntry> entries = new List<AclEntry>(acl.Entries);
                    AclInfo full = BuildAcl(stored, new List<string>());
                    for (AclInfo p = full.Inheritance == null ? null : full.Inheritance[0];
                         p != null; p = p.Inheritance == null ? null : p.Inheritance[0])
                    {
                        foreach (AclEntry entry in p.Entries)
                        {
                            if (!entries.Exists(e => e.Seid.Equals(entry.Seid)))
                                entries.Add(entry);
                        }
                    }
                    acl.Entries = entries.ToArray();
                }
                mStore.AclInheritFrom[AclKey(stored)] = null;
            }
        }

        public void AddInheritance(uint orgId, ObjectInfo obj, ObjectInfo parentAclOwnerObj,
            bool bClearPermissions, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                ObjectInfo stored = StoredObject(obj) ?? obj;
                ObjectInfo parent = StoredObject(parentAclOwnerObj) ?? parentAclOwnerObj;
                string key = AclKey(stored);
                for (ObjectInfo p = parent; p != null; p = Parent(p))
                {
                    if (AclKey(p) == key)
                        throw new CmException("SECURITY_CANT_INHERIT_ITSELF");
                }
                mStore.AclInheritFrom[key] = parent;
                if (bClearPermissions)
                    OwnAcl(stored).Entries = new AclEntry[0];
            }
        }

        // The object's ACL with the chain of ACLs it inherits (one parent each).
        AclInfo BuildAcl(ObjectInfo obj, List<string> seen)
        {
            AclInfo own = OwnAcl(obj);
            AclInfo result = new AclInfo();
            result.AclId = own.AclId;
            result.CreatorObject = obj is RepositoryInfo
                ? RepInfoWithServer((RepositoryInfo)obj) : own.CreatorObject;
            result.Entries = own.Entries;

            ObjectInfo parent = Parent(obj);
            seen.Add(AclKey(obj));
            if (parent != null && !seen.Contains(AclKey(parent)))
                result.Inheritance = new AclInfo[] { BuildAcl(parent, seen) };
            return result;
        }

        AclInfo OwnAcl(ObjectInfo obj)
        {
            string key = AclKey(obj);
            AclInfo acl;
            if (!mStore.Acls.TryGetValue(key, out acl))
            {
                acl = new AclInfo();
                acl.AclId = mStore.NewAclId();
                acl.CreatorObject = obj;
                acl.Entries = new AclEntry[0];
                mStore.Acls[key] = acl;
            }
            return acl;
        }

        ObjectInfo Parent(ObjectInfo obj)
        {
            ObjectInfo parent;
            if (mStore.AclInheritFrom.TryGetValue(AclKey(obj), out parent))
                return parent;
            if (obj is RepositoryServerInfo)
                return null;
            if (obj is RepObjectInfo)
            {
                RepositoryData rep = mStore.FindRepository(((RepObjectInfo)obj).RepId);
                if (rep != null)
                    return rep.Info;
            }
            return mStore.ServerInfo;
        }

        static string AclKey(ObjectInfo obj)
        {
            if (obj is RepositoryInfo)
                return "rep:" + ((RepositoryInfo)obj).Id;
            if (obj is RepObjectInfo)
                return "obj:" + ((RepObjectInfo)obj).RepId + ":" + ((RepObjectInfo)obj).Id;
            return "server";
        }

        // The server's own copy of an object the client sent (null if it keeps none).
        ObjectInfo StoredObject(ObjectInfo obj)
        {
            if (obj is RepositoryServerInfo)
                return mStore.ServerInfo;
            if (obj is RepositoryInfo)
            {
                RepositoryData rep = mStore.FindRepository(((RepositoryInfo)obj).Id);
                return rep == null ? null : rep.Info;
            }
            RepObjectInfo repObj = obj as RepObjectInfo;
            if (repObj == null)
                return null;
            RepositoryData data = mStore.FindRepository(repObj.RepId);
            return data == null ? null : data.FindObject(repObj.Id);
        }

        // The ACL's creator object names its server (the client fills in none there).
        RepositoryInfo RepInfoWithServer(RepositoryInfo info)
        {
            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                info.Id, info.Name, mStore.ServerName, info.GUID, info.Type, info.Owner);
        }

        // The secret of the token of that id that the user owns (of anybody's for a null user).
        string FindOwnToken(Guid id, SEID user)
        {
            lock (mStore.AccessTokens)
            {
                foreach (KeyValuePair<string, AccessTokenInfo> pair in mStore.AccessTokens)
                {
                    if (pair.Value.Id == id && (user == null || pair.Value.Owner.Data == user.Data))
                        return pair.Key;
                }
            }
            throw new CmException("SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST", id);
        }

        string NameOf(SEID seid)
        {
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_NAME;
            if (!seid.IsGroup && mStore.Users.ContainsKey(seid.Data))
                return seid.Data;
            throw new CmException("SECURITY_ID_UNKNOWN", seid.Data);
        }
    }
}
