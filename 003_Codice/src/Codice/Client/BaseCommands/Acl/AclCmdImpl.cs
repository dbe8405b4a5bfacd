/*
 * Applies ACL changes to one object on a given server through that server's security handler.
 * SetPermissionsToObject validates an AclParams and reads the object's current ACL. It then folds
 * the requested grants and denials into the entry for the target SEID, writes that entry back and
 * cuts inheritance if asked. InheritFrom links an object to a parent's ACL, and
 * CalculateObjectPermissions is the merge step between the read and the write.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common;
using System;

namespace Codice.Client.BaseCommands.Acl
{
    public class AclCmdImpl: CmdImpl
    {
        public AclCmdImpl(
            ICmdNotifier notifier
        ) :
            base(notifier)
        {
        }

        /// <summary>
        /// Overload that links inheritance without clearing the object's own permissions.
        /// </summary>
        public void InheritFrom(
            string server,
            ObjectInfo objInfo,
            ObjectInfo parentObjInfo
            )
        {
            InheritFrom(server, objInfo, parentObjInfo, false);
        }


        public void InheritFrom(
            string server,
            ObjectInfo objInfo,
            ObjectInfo parentObjInfo,
            bool clearPermissions
        )
        {
            ISecurityHandler iSecHandler = CmConnection.Get().GetSecurityHandler(server);
            iSecHandler.AddInheritance(
               objInfo,
               parentObjInfo,
               clearPermissions
            );
        }

        public void SetPermissionsToObject(
            ObjectInfo objInfo,
            string server,
            AclParams aclParams
        )
        {
            // Throws a CmClientException when no user or group is given, when the name does not
            // resolve to a SEID, or when no permission option parses. It also fills aclParams.Seid
            // and the permission sets read below, so it must run first.
            CheckValidAclParamsForSettingPermission(
                server, aclParams);

            ISecurityHandler iSecHandler =
                CmConnection.Get().GetSecurityHandler(server);

            // These empty defaults keep oldAcl assigned on the path where CalculateAcl is skipped
            // for a cut-only request.
            AclInfo oldAcl = new AclInfo();
            oldAcl.Entries = new AclEntry[0];
            oldAcl.Inheritance = new AclInfo[0];
            AclEntry[] notInheritedEntries = new AclEntry[0];

            // The ACL read runs under a dedicated call context. The finally block restores the
            // normal context even if CalculateAcl throws, so later calls on the same context are
            // not left in the special mode.
            CmCallContext.Current.SetGetInfoSetPermissionCtx();
            try
            {
                if (!aclParams.OnlyCut)
                {
                    bool isCorruptAclNode;

                    iSecHandler.CalculateAcl(objInfo, out oldAcl, out notInheritedEntries, out isCorruptAclNode);
                }
            }
            finally
            {
                CmCallContext.Current.SetNormalCtx();
            }

            if (!aclParams.OnlyCut)
            {
                // Builds the new entry from the SEID's current entry in the calculated ACL, so
                // permissions the command does not mention are carried over from that entry.
                Permission newPermission =
                    CalculateObjectPermissions(oldAcl.Entries,
                        aclParams);

                iSecHandler.SetPermissions(
                    objInfo,
                    aclParams.Seid,
                    newPermission.Granted,
                    newPermission.Denied,
                    newPermission.OverrideGranted,
                    newPermission.OverrideDenied);
            }

            // The two cut flags are checked independently, so passing -cut and -cutncpy together
            // calls RemoveInheritance twice, first with true and then with false.
            if (aclParams.CutInheritance)
                iSecHandler.RemoveInheritance(objInfo, true);

            if (aclParams.CutInheritanceNoCopy)
                iSecHandler.RemoveInheritance(objInfo, false);
        }

        void CheckValidAclParamsForSettingPermission(
            string server,
            AclParams aclParams)
        {
            if(!aclParams.CheckUserOrGroupSpecified())
            {
                    throw new CmClientException("ERROR_ACL_NO_SUCH_USER_OR_GROUP_SPECIFIED");
            }

            if (!aclParams.CalculateSeid(server))
            {
                throw new CmClientException("ERROR_ACL_NO_SUCH_USER_OR_GROUP",
                    aclParams.SeidName);
            }

            if (!aclParams.CalculatePermissions())
            {
                    throw new CmClientException("ERROR_ACL_NO_PERMISSIONS");
            }
        }

        Permission CalculateObjectPermissions(
            AclEntry[] entries,
            AclParams aclParams
        )
        {
            // Takes the permission of the last entry whose SEID equals the target, or a new empty
            // Permission when none matches or entries is null. Additions are then applied before
            // removals in each of the four categories.
            Permission entryPermission = null;

            if (entries == null)
                entries = new AclEntry[0];

            foreach (AclEntry entry in entries)
            {
                if (entry.Seid.Equals(aclParams.Seid))
                {
                    entryPermission = entry.Perm;
                }
            }

            if (entryPermission == null)
                entryPermission = new Permission();

            entryPermission.AddGranted(aclParams.GrantedAdded);
            entryPermission.RemoveGranted(aclParams.GrantedRemoved);
            entryPermission.AddDenied(aclParams.DeniedAdded);
            entryPermission.RemoveDenied(aclParams.DeniedRemoved);
            entryPermission.AddOverrideGranted(aclParams.OverrideGrantedAdded);
            entryPermission.RemoveOverrideGranted(aclParams.OverrideGrantedRemoved);
            entryPermission.AddOverrideDenied(aclParams.OverrideDeniedAdded);
            entryPermission.RemoveOverrideDenied(aclParams.OverrideDeniedRemoved);

            return entryPermission;
        }
    }
}
