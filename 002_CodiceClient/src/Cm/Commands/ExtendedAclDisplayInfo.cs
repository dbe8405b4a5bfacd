/*
 * Builds a tree view of an ACL that holds its own entries and, recursively, every ACL it inherits
 * from. It then either serializes the tree to XML or prints it as indented text.
 * CalcExtendedAclInfo must run before NotifyExtendedAcl, because it stores the root tree in
 * mExtendedAclInfo for printing. Each entry's four permission sets become space-separated name
 * lists, and sets that are empty are left null so the text output skips them.
 */
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ExtendedAclDisplayInfo
    {
        public ExtendedAclDisplayInfo(
            IConsolePrinter consolePrinter,
            XmlOutputConfig xmlOutputConfig)
        {
            mXmlOutputConfig = xmlOutputConfig;
            mConsolePrinter = consolePrinter;
        }

        /// <summary>
        /// The XML config takes precedence over the console. With neither present nothing is
        /// written, and the tree must already have been computed.
        /// </summary>
        public void NotifyExtendedAcl()
        {
            if (mXmlOutputConfig != null)
            {
                XmlOutputSerializer.Serialize(
                    mXmlOutputConfig, mExtendedAclInfo);
                return;
            }

            if (mConsolePrinter == null)
                return;

            mConsolePrinter.WriteLine(
                GetAclInfoEntryString(mExtendedAclInfo, 2));
        }

        /// <summary>
        /// Users is always set, possibly to an empty list. InheritedFrom stays null when there is
        /// no inheritance, and the text formatter relies on that null to stop recursing.
        /// </summary>
        public ExtendedAclInfo CalcExtendedAclInfo(
            AclInfo info,
            string server,
            WorkspaceInfo wkInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();
            ExtendedAclInfo extendedAclInfo = new ExtendedAclInfo();
            extendedAclInfo.AclId = info.AclId;
            extendedAclInfo.CreatorObject = specGenerator.GetSpecFromObjectInfo(
                server, info.CreatorObject, wkInfo, unityOrgResolver);

            extendedAclInfo.Users = new List<UserPermissions>();
            if (info.Entries != null && info.Entries.Length > 0)
            {
                foreach (AclEntry entry in info.Entries)
                {
                    extendedAclInfo.Users.Add(CalcAclEntry(server, entry));
                }
            }

            if (info.Inheritance == null || info.Inheritance.Length == 0)
            {
                // This is a leaf, or a nested call; nested calls overwrite mExtendedAclInfo with
                // their own subtree.
                mExtendedAclInfo = extendedAclInfo;
                return extendedAclInfo;
            }

            extendedAclInfo.InheritedFrom = new List<ExtendedAclInfo>();
            foreach (AclInfo in_info in info.Inheritance)
            {
                extendedAclInfo.InheritedFrom.Add(CalcExtendedAclInfo(
                    in_info, server, wkInfo, unityOrgResolver));
            }

            // Assigned after the recursive calls, so the outermost call's tree is the one left for
            // NotifyExtendedAcl.
            mExtendedAclInfo = extendedAclInfo;
            return extendedAclInfo;
        }

        /// <summary>
        /// Each of the four permission sets is converted only when it is not NO_PERMISSIONS; an
        /// empty set leaves its field null, and the printer then omits that category.
        /// </summary>
        UserPermissions CalcAclEntry(
            string server,
            AclEntry entry)
        {
            UserPermissions userPerms = new UserPermissions();
            userPerms.UserName = AclSeidName.GetPrintableSeidName(
                server, entry.Seid);

            if (entry.Perm.Granted != Permissions.NO_PERMISSIONS)
                userPerms.Allowed = GetString(
                    ClientPermissions.GetPermissionNames(entry.Perm.Granted));

            if (entry.Perm.Denied != Permissions.NO_PERMISSIONS)
                userPerms.Denied = GetString(
                    ClientPermissions.GetPermissionNames(entry.Perm.Denied));

            if (entry.Perm.OverrideGranted != Permissions.NO_PERMISSIONS)
                userPerms.OverrideAllowed = GetString(
                    ClientPermissions.GetPermissionNames(
                        entry.Perm.OverrideGranted));

            if (entry.Perm.OverrideDenied != Permissions.NO_PERMISSIONS)
                userPerms.OverrideDenied = GetString(
                    ClientPermissions.GetPermissionNames(
                        entry.Perm.OverrideDenied));

            return userPerms;
        }

        /// <summary>
        /// indentStr is a format item such as "{0,-2}" that left-pads its argument to the indent
        /// width. For example, indent 2 gives "  ACL: 7". The lines below it then use width 4, and
        /// each inherited ACL restarts with indent 6.
        /// </summary>
        string GetAclInfoEntryString(
            ExtendedAclInfo extendedAclInfo,
            int indent)
        {
            StringBuilder sb = new StringBuilder();
            string indentStr = "{0,-" + indent.ToString() + "}";

            sb.Append(string.Format(indentStr + "ACL: {1}\n",
                "", extendedAclInfo.AclId));

            indent += 2;
            indentStr = "{0,-" + indent.ToString() + "}";
            sb.AppendFormat(indentStr + "Creator {1}\n",
                " ", extendedAclInfo.CreatorObject);

            // The Entries header is written only when the ACL has at least one user entry.
            if (extendedAclInfo.Users.Count > 0)
            {
                sb.Append(string.Format(indentStr + "Entries\n",
                    " "));

                foreach (UserPermissions up in extendedAclInfo.Users)
                {
                    sb.Append(GetUserPermissionsString(up, indentStr));
                }
            }

            // A null list means no inheritance; an empty list is never created here, because
            // CalcExtendedAclInfo returns before allocating one.
            if (extendedAclInfo.InheritedFrom == null)
                return sb.ToString();

            sb.Append(string.Format(indentStr + "Inherited\n",
                " "));
            foreach (ExtendedAclInfo inherited in extendedAclInfo.InheritedFrom)
            {
                sb.Append(GetAclInfoEntryString(
                    inherited,
                    indent + 2));
            }

            return sb.ToString();
        }

        string GetUserPermissionsString(
            UserPermissions userPermissions,
            string indentStr)
        {
            StringBuilder sb = new StringBuilder();
            // The user name is padded to the current width plus one space, and its permission
            // categories are indented a few spaces further below it.
            sb.Append(string.Format(indentStr + " {1}:\n",
                "  ", userPermissions.UserName));

            sb.Append(GetPermissionsString(
                userPermissions.Allowed, "Allowed", indentStr));

            sb.Append(GetPermissionsString(
                userPermissions.Denied, "Denied", indentStr));

            sb.Append(GetPermissionsString(
                userPermissions.OverrideAllowed, "Override Allowed", indentStr));

            sb.Append(GetPermissionsString(
                userPermissions.OverrideDenied, "Override Denied", indentStr));

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for a null or empty category, so unset permission kinds produce
        /// no lines.
        /// </summary>
        string GetPermissionsString(
            string permissions, string category, string indentStr)
        {
            if (string.IsNullOrEmpty(permissions))
                return string.Empty;

            string result = string.Format(indentStr + "   {1}:\n",
                "  ",
                category);

            result += string.Format(indentStr + "    {1}\n",
                "  ",
                permissions);

            return result;
        }

        /// <summary>
        /// Joins the non-empty names with single spaces and trims the trailing one; for example,
        /// ["read", "", "write"] gives "read write".
        /// </summary>
        string GetString(List<string> list)
        {
            StringBuilder result = new StringBuilder();
            if (list.Count == 0)
                return string.Empty;

            foreach (string s in list)
                if (!string.IsNullOrEmpty(s))
                    result.Append(s).Append(" ");

            return result.ToString().Trim();
        }

        ExtendedAclInfo mExtendedAclInfo;
        XmlOutputConfig mXmlOutputConfig;
        IConsolePrinter mConsolePrinter;
    }

    /// <summary>
    /// Plain public fields hold the tree that is serialized to XML or walked by the text formatter.
    /// </summary>
    class ExtendedAclInfo
    {
        public long AclId;
        public string CreatorObject;
        public List<UserPermissions> Users;
        public List<ExtendedAclInfo> InheritedFrom;
    }

    class UserPermissions
    {
        public string UserName;
        public string Allowed;
        public string Denied;
        public string OverrideAllowed;
        public string OverrideDenied;
    }
}
