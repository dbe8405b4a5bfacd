/*
 * Parses the ACL command-line options into a SEID, eight permission sets and the secured-path
 * branch lists; the permission sets are added and removed values for granted, denied,
 * override-granted and override-denied. The constructor only stores raw option strings and splits
 * --branches. CalculateSeid and CalculatePermissions must be called later to fill Seid and the
 * permission sets, which stay NO_PERMISSIONS until then. A request with no user or group but with
 * a cut flag is cut-only, and both checks return success for it at once.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Acl
{
    public class AclParams
    {
        public SEID Seid { get { return mSeid; } }
        public string SeidName { get { return mSeidName; } }
        public bool OnlyCut { get { return mbOnlyCut; } }
        public bool CutInheritance { get { return mbCutInheritance; } }
        public bool CutInheritanceNoCopy { get { return mbCutInheritanceNoCopy; } }
        public bool HasToRemoveSecuredPath { get { return mbDeleteSecuredPath; } }

        public Permissions GrantedAdded { get { return mGrantedAdded; } }
        public Permissions GrantedRemoved { get { return mGrantedRemoved; } }
        public Permissions DeniedAdded { get { return mDeniedAdded; } }
        public Permissions DeniedRemoved { get { return mDeniedRemoved; } }

        public string[] SecuredPathBranchesToAdd { get { return mBranchesToAdd; } }
        public string[] SecuredPathBranchesToRemove { get { return mBranchesToRemove; } }
        public string[] SecuredPathSpecBranches { get { return mSecPathSpecBranches; } }

        internal Permissions OverrideGrantedAdded { get { return mOverrideGrantedAdded; } }
        internal Permissions OverrideGrantedRemoved { get { return mOverrideGrantedRemoved; } }
        internal Permissions OverrideDeniedAdded { get { return mOverrideDeniedAdded; } }
        internal Permissions OverrideDeniedRemoved { get { return mOverrideDeniedRemoved; } }

        public AclParams(ICmdNotifier notifier, CommandLineArguments cla)
        {
            mNotifier = notifier;

            // Both user and group accept a single- or double-dash spelling, and the single-dash
            // value wins when both are present.
            mUser = cla["-user"] ?? cla["--user"];
            mGroup = cla["-group"] ?? cla["--group"];
            mbCutInheritance = cla["-cut"] != null;
            mbCutInheritanceNoCopy = cla["-cutncpy"] != null;
            mbDeleteSecuredPath = cla["--delete"] != null;

            // Cut-only means no user and no group plus at least one of -cut or -cutncpy; such a
            // request skips SEID lookup and permission parsing.
            mbOnlyCut = (mUser == null) && (mGroup == null) &&
                        (mbCutInheritance || mbCutInheritanceNoCopy);

            mRawAllowed = cla["-allowed"];
            mRawDenied = cla["-denied"];
            mRawOverrideAllowed = cla["-overrideallowed"];
            mRawOverrideDenied = cla["-overridedenied"];
            mRawSecuredPathBranches = cla["--branches"];

            InitSecuredPathBranches();
        }

        public bool CheckUserOrGroupSpecified()
        {
            if (mUser != null || mGroup != null)
                return true;

            if (mbOnlyCut)
                return true;

            return false;
        }

        /// <summary>
        /// Splits on commas and sorts each name by its first character after leading whitespace:
        /// "br1, +br2,-br3" gives spec [br1], add [br2] and remove [br3]. Only leading whitespace
        /// is trimmed, so "br1 ," keeps its trailing space, while empty and all-blank pieces are
        /// dropped. When --branches is absent or empty, the three arrays stay empty.
        /// </summary>
        void InitSecuredPathBranches()
        {
            if (string.IsNullOrEmpty(mRawSecuredPathBranches))
                return;

            List<string> toAdd = new List<string>();
            List<string> toRemove = new List<string>();
            List<string> securedPathSpecBranches = new List<string>();

            string[] rawBranches = mRawSecuredPathBranches.Split(',');

            foreach (string branchName in rawBranches)
            {
                if (string.IsNullOrEmpty(branchName))
                    continue;

                string branchNameTrimmed = branchName.TrimStart();

                if (branchNameTrimmed.Length == 0)
                    continue;

                if (branchNameTrimmed[0] == REMOVE_CHAR)
                {
                    toRemove.Add(ConsumeAddOrRemoveCharFromBranchName(branchNameTrimmed));
                    continue;
                }

                if (branchNameTrimmed[0] == ADD_CHAR)
                {
                    toAdd.Add(ConsumeAddOrRemoveCharFromBranchName(branchNameTrimmed));
                    continue;
                }

                securedPathSpecBranches.Add(branchNameTrimmed);
            }

            mBranchesToAdd = toAdd.ToArray();
            mBranchesToRemove = toRemove.ToArray();
            mSecPathSpecBranches = securedPathSpecBranches.ToArray();
        }

        /// <summary>
        /// Strips exactly one leading sign, so a lone "+" puts an empty name in the add list.
        /// </summary>
        string ConsumeAddOrRemoveCharFromBranchName(string name)
        {
            if (name[0] == REMOVE_CHAR ||
                name[0] == ADD_CHAR)
            {
                return name.Substring(1, name.Length - 1);
            }

            return name;
        }    

        public bool CalculateSeid(string server)
        {
            // Cut-only requests need no SEID, so Seid stays null.
            if (mbOnlyCut)
                return true;

            bool bIsGroup = false;

            // The user name takes priority; the group is used, and looked up as a group, only when
            // the user option is null or empty.
            mSeidName = mUser;
            if (mSeidName == null || mSeidName == String.Empty)
            {
                mSeidName = mGroup;
                bIsGroup = true;
            }

            mSeid = UserInfo.Get().GetSeidFromNameOnServer(server, mSeidName, bIsGroup);

            // An unresolved name is still accepted when a cut flag is set, and Seid is then left
            // null.
            if (mSeid == null && !mbCutInheritance && !mbCutInheritanceNoCopy)
            {
                return false;
            }

            return true;
        }

        public bool CalculatePermissions()
        {
            if (mbOnlyCut)
                return true;

            return CalculatePermissionsFromCommandLine();
        }

        bool CalculatePermissionsFromCommandLine()
        {
            // At least one of the four permission options must be present, each present one must
            // parse, and the first failure stops the rest.
            if (mRawAllowed == null && mRawDenied == null &&
                mRawOverrideAllowed == null && mRawOverrideDenied == null)
                return false;

            if (!CalculatePermissions(mRawAllowed, out mGrantedAdded, out mGrantedRemoved))
                return false;

            if (!CalculatePermissions(mRawDenied, out mDeniedAdded, out mDeniedRemoved))
                return false;

            if (!CalculatePermissions(mRawOverrideAllowed, out mOverrideGrantedAdded, out mOverrideGrantedRemoved))
                return false;

            if (!CalculatePermissions(mRawOverrideDenied, out mOverrideDeniedAdded, out mOverrideDeniedRemoved))
                return false;

            return true;
        }

        bool CalculatePermissions(
            string permstr,
            out Permissions added,
            out Permissions removed
        )
        {
            // Both outputs start empty, so an absent option adds nothing and returns true, while
            // an empty option string returns false.
            added = Permissions.NO_PERMISSIONS;
            removed = Permissions.NO_PERMISSIONS;

            if (permstr == null)
                return true;

            if (permstr == string.Empty)
                return false;

            string[] perms = permstr.Split(',');
            if (perms.Length == 0)
                return false;

            // Every comma piece must start with + or -; for "+x,-y" the value named x is OR-ed
            // into added and the value named y into removed. A trailing comma leaves an empty
            // piece, which fails the sign check and returns false, whereas an unknown name throws
            // ERROR_ACL_NO_SUCH_PERMISSION.
            foreach (string perm in perms)
            {
                if (!perm.StartsWith(ADD_STR) && !perm.StartsWith(REMOVE_STR))
                    return false;

                char option = perm[0];
                string permission = perm.Substring(1);

                Permissions permVal;

                if (!ClientPermissions.GetPermissionFromName(permission, out permVal))
                {
                    throw new CmClientException("ERROR_ACL_NO_SUCH_PERMISSION",
                        permission);
                }

                if (option == ADD_CHAR)
                    added |= permVal;
                else
                    removed |= permVal;
            }

            return true;
        }

        public bool IsOnlyEditingSecuredPathObject()
        {
            // True when the request names no user or group, sets no cut flag, and has neither
            // -allowed nor -denied.
            return (mUser == null) && (mGroup == null) &&
                !mbCutInheritance && !mbCutInheritanceNoCopy &&
                mRawAllowed == null && mRawDenied == null;
        }

        /// <summary>
        /// Sign prefixes shared by permission entries and --branches names; the string forms feed
        /// StartsWith and the char forms feed first-character checks.
        /// </summary>
        const string ADD_STR = "+";
        const char ADD_CHAR = '+';
        const string REMOVE_STR = "-";
        const char REMOVE_CHAR = '-';
        string mUser;
        string mGroup;
        bool mbOnlyCut = false;
        bool mbCutInheritance;
        bool mbCutInheritanceNoCopy;
        bool mbDeleteSecuredPath = false;

        SEID mSeid = null;

        Permissions mGrantedAdded = Permissions.NO_PERMISSIONS;
        Permissions mGrantedRemoved = Permissions.NO_PERMISSIONS;
        Permissions mDeniedAdded = Permissions.NO_PERMISSIONS;
        Permissions mDeniedRemoved = Permissions.NO_PERMISSIONS;
        Permissions mOverrideGrantedAdded = Permissions.NO_PERMISSIONS;
        Permissions mOverrideGrantedRemoved = Permissions.NO_PERMISSIONS;
        Permissions mOverrideDeniedAdded = Permissions.NO_PERMISSIONS;
        Permissions mOverrideDeniedRemoved = Permissions.NO_PERMISSIONS;

        string mRawAllowed;
        string mRawDenied;
        string mRawOverrideAllowed;
        string mRawOverrideDenied;
        string mRawSecuredPathBranches;

        /// <summary>
        /// Empty by default, so callers can enumerate the branch lists even when --branches was not
        /// given.
        /// </summary>
        string[] mBranchesToAdd = new string[0];
        string[] mBranchesToRemove = new string[0];
        string[] mSecPathSpecBranches = new string[0];

        string mSeidName;

        ICmdNotifier mNotifier;
    }
}
