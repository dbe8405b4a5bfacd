/*
 * Flattens an ACL and all the ACLs it inherits into one table with a row per user, permission and
 * inheritance source. It then prints that table as aligned columns or serializes it to XML grouped
 * by user. CalcAclInfo fills mTable recursively and must run before NotifyAcl. Rows with the same
 * user, permission and source merge, and the later grant or deny flags replace the earlier ones.
 * Rows come out sorted by that combined key.
 */
using System;
using System.Collections;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ShortAclDisplayInfo
    {
        public ShortAclDisplayInfo(
            IConsolePrinter consolePrinter,
            XmlOutputConfig xmlOutputConfig)
        {
            mXmlOutputConfig = xmlOutputConfig;
            mConsolePrinter = consolePrinter;
        }

        /// <summary>
        /// For each entry, rows are added in this order: override granted, override denied (both
        /// with neither flag set), granted, then denied. Because Add overwrites the flags on a key
        /// that already exists, a permission that is both granted and denied in one entry ends with
        /// Denied true and Allowed false.
        /// </summary>
        public void CalcAclInfo(
            AclInfo info,
            string server,
            WorkspaceInfo wkInfo,
            bool isInherited,
            IUnityOrgResolver unityOrgResolver)
        {
            mAclInfo = info;
            SpecGenerator generator = new SpecGenerator();
            if (info.Entries != null && info.Entries.Length > 0)
            {
                // The creator object's spec is computed once per ACL, and only when it has
                // entries; it fills the inherited-from column for those rows.
                string inheritFrom = generator.GetSpecFromObjectInfo(
                    server, info.CreatorObject, wkInfo, unityOrgResolver);

                foreach (AclEntry entry in info.Entries)
                {
                    CalcPermissions(
                        server, entry,
                        entry.Perm.OverrideGranted,
                        false,
                        false,
                        isInherited,
                        inheritFrom);
                    CalcPermissions(
                        server, entry,
                        entry.Perm.OverrideDenied,
                        false,
                        false,
                        isInherited,
                        inheritFrom);
                    CalcPermissions(
                        server, entry, entry.Perm.Granted,
                        true,
                        false,
                        isInherited,
                        inheritFrom);
                    CalcPermissions(
                        server, entry, entry.Perm.Denied,
                        false,
                        true,
                        isInherited,
                        inheritFrom);
                }
            }

            // Inherited ACLs are always added with isInherited true, so their rows show the spec
            // of the creator object that holds them.
            if (info.Inheritance != null && info.Inheritance.Length > 0)
            {
                foreach (AclInfo inherit in info.Inheritance)
                    CalcAclInfo(
                        inherit, server, wkInfo, true, unityOrgResolver);
                // The recursive calls leave mAclInfo pointing at the last inherited ACL, so it is
                // reset here so that the root ACL id is the one printed.
                mAclInfo = info;
            }
        }

        /// <summary>
        /// XML output takes precedence; without XML or a console printer nothing is written.
        /// </summary>
        public void NotifyAcl()
        {
            if (mXmlOutputConfig != null)
            {
                AclEntries entries = new AclEntries(
                    mAclInfo.AclId, mTable.Values);

                XmlOutputSerializer.Serialize(
                    mXmlOutputConfig, entries);
                return;
            }

            if (mConsolePrinter == null)
                return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("ACL: {0}", mAclInfo.AclId));

            // The user column is the longest user name plus 2; for example, a longest name "alice"
            // (5) gives "{0,-7}". The other columns have fixed widths of 19, 9, 8 and 15.
            int len = GetMaximumPermissionEntryUserLength(mTable.Values);

            string formatString = "{0,-"
                + (len + 2).ToString()
                + "}{1,-19}{2,-9}{3,-8}{4,-15}\n";

            sb.Append(string.Format(formatString,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrUser),
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrPermission),
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrAllow),
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrDeny),
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrInheritedFrom)));

            foreach (PermissionEntry entry in mTable.Values)
            {
                GetEntryString(formatString, sb, entry);
            }

            mConsolePrinter.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Adds one row per permission name in the set, so an empty set adds nothing.
        /// </summary>
        void CalcPermissions(
            string server,
            AclEntry entry,
            Permissions permissions,
            bool bGranted,
            bool bDenied,
            bool isInherited,
            string inheritedFrom)
        {
            System.Collections.Generic.List<string> perms =
                ClientPermissions.GetPermissionNames(permissions);

            foreach (string perm in perms)
            {
                PermissionEntry permEntry = new PermissionEntry(
                    AclSeidName.GetPrintableSeidName(server, entry.Seid),
                    perm,
                    bGranted,
                    bDenied,
                    isInherited,
                    inheritedFrom);
                Add(permEntry);
            }
        }

        /// <summary>
        /// The key concatenates user, permission and source, such as "bob" + "read" + "--". The
        /// non-generic SortedList indexer returns null for a missing key, so that test decides
        /// between inserting a row and updating only its Allowed and Denied flags.
        /// </summary>
        void Add(PermissionEntry entry)
        {
            string key = entry.User + entry.Permission + entry.InheritedFrom;

            if (mTable[key] == null)
            {
                mTable.Add(key, entry);
            }
            else
            {
                (mTable[key] as PermissionEntry).Denied = entry.Denied;
                (mTable[key] as PermissionEntry).Allowed = entry.Allowed;
            }
        }

        /// <summary>
        /// Allowed wins over Denied when printing, so at most one of the two columns shows the yes
        /// text; a row with neither flag shows both blank.
        /// </summary>
        static void GetEntryString(
            string formatString,
            StringBuilder result,
            PermissionEntry entry)
        {
            if (entry.Allowed)
            {
                result.Append(string.Format(formatString,
                    entry.User,
                    entry.Permission,
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.StrYes),
                    "",
                    entry.InheritedFrom));
                return;
            }

            if (entry.Denied)
            {
                result.Append(string.Format(formatString,
                    entry.User,
                    entry.Permission,
                    "",
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.StrYes),
                    entry.InheritedFrom));
                return;
            }

            result.Append(string.Format(formatString,
                entry.User,
                entry.Permission,
                "",
                "",
                entry.InheritedFrom));
        }

        /// <summary>
        /// Returns 0 for an empty table; only user names are measured, not the header label.
        /// </summary>
        static int GetMaximumPermissionEntryUserLength(
            ICollection permissionEntries)
        {
            int result = 0;
            foreach (PermissionEntry p in permissionEntries)
                result = Math.Max(result, p.User.Length);
            return result;
        }

        AclInfo mAclInfo;
        XmlOutputConfig mXmlOutputConfig;
        IConsolePrinter mConsolePrinter;

        /// <summary>
        /// Kept sorted by the string key, which orders rows by user, then permission, then source,
        /// both for text output and for the XML grouping.
        /// </summary>
        SortedList mTable = new SortedList();
    }
}
