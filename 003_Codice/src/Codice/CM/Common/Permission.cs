/*
 * Holds four permission bit sets for one subject: granted, denied, override-granted and
 * override-denied. The effective set is granted minus denied, so a bit present in both is not
 * effective. Grant and Deny keep the two sets disjoint for the bits passed, while each Add and
 * Remove method changes one set. Merge unions all four sets of another Permission. CombineMerge
 * intersects the granted sets and unions the denied ones. RemoveOverriden strips another
 * permission's override bits from the granted and denied sets.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class Permission : ICloneable
    {
        public void Grant(Permissions permissions)
        {
            // Adding to granted and then clearing the same bits from denied means a later Deny of
            // those bits undoes this Grant fully, and the reverse also holds.
            AddGranted(permissions);
            RemoveDenied(permissions);
        }

        public void Deny(Permissions permissions)
        {
            AddDenied(permissions);
            RemoveGranted(permissions);
        }

        public void OverrideGrant(Permissions permissions)
        {
            // Override sets do not feed Get or Check. In this class they are used only by Merge,
            // Clone, RemoveOverriden and the AreOverride tests.
            AddOverrideGranted(permissions);
        }

        public void OverrideDeny(Permissions permissions)
        {
            AddOverrideDenied(permissions);
        }

        public void AddGranted(Permissions permissions)
        {
            mGranted |= permissions;
        }

        public void CombineGranted(Permissions permissions)
        {
            // Intersects rather than unions, so granted keeps only the bits that the argument also
            // grants. For example, {A,B} combined with {B,C} leaves {B}.
            mGranted &= permissions;
        }

        public void AddDenied(Permissions permissions)
        {
            mDenied |= permissions;
        }

        public void AddOverrideGranted(Permissions permissions)
        {
            mOverrideGranted |= permissions;
        }

        public void AddOverrideDenied(Permissions permissions)
        {
            mOverrideDenied |= permissions;
        }

        public void RemoveGranted(Permissions permissions)
        {
            mGranted &= ~permissions;
        }

        public void RemoveDenied(Permissions permissions)
        {
            mDenied &= ~permissions;
        }

        public void RemoveOverrideGranted(Permissions permissions)
        {
            mOverrideGranted &= ~permissions;
        }

        public void RemoveOverrideDenied(Permissions permissions)
        {
            mOverrideDenied &= ~permissions;
        }

        public Permissions Get()
        {
            // For example, granted {A,B} with denied {B} gives {A}.
            return mGranted & ~mDenied;
        }

        public bool Check(Permissions permissions)
        {
            // Every requested bit must be effective; one missing bit fails the whole check.
            return (Get() & permissions) == permissions;
        }

        public bool Check(Permissions permissions, out Permissions deniedPermissions)
        {
            // Reports the requested bits that are not effective. For example, requesting {A,C}
            // with effective {A} gives denied {C} and returns false.
            deniedPermissions = permissions & ~(Get() & permissions);
            return Check(permissions);
        }

        public Permissions Granted
        {
            get { return mGranted; }
            set { mGranted = value; }
        }

        public Permissions Denied
        {
            get { return mDenied; }
            set { mDenied = value; }
        }

        public Permissions OverrideGranted
        {
            get { return mOverrideGranted; }
            set { mOverrideGranted = value; }
        }

        public Permissions OverrideDenied
        {
            get { return mOverrideDenied; }
            set { mOverrideDenied = value; }
        }

        public bool AreGranted(Permissions permissions)
        {
            // Reads only the raw granted set, so it can be true for a bit that Get hides because
            // that bit is also denied.
            return (mGranted & permissions) == permissions;
        }

        public bool AreDenied(Permissions permissions)
        {
            return (mDenied & permissions) == permissions;
        }

        public bool AreOverrideGranted(Permissions permissions)
        {
            return (mOverrideGranted & permissions) == permissions;
        }

        public bool AreOverrideDenied(Permissions permissions)
        {
            return (mOverrideDenied & permissions) == permissions;
        }

        public void Merge(Permission perm)
        {
            if (perm == null)
                return;

            AddGranted(perm.Granted);
            AddDenied(perm.Denied);
            AddOverrideGranted(perm.OverrideGranted);
            AddOverrideDenied(perm.OverrideDenied);
        }

        public void CombineMerge(Permission perm)
        {
            if (perm == null)
                return;

            // Unlike Merge, this leaves the override sets untouched. A null perm leaves this
            // instance unchanged.
            CombineGranted(perm.Granted);
            AddDenied(perm.Denied);
        }

        public object Clone()
        {
            // Copies the four set fields into a new instance.
            Permission result = new Permission();
            result.mGranted = mGranted;
            result.mDenied = mDenied;
            result.mOverrideGranted = mOverrideGranted;
            result.mOverrideDenied = mOverrideDenied;
            return result;
        }

        public void RemoveOverriden(Permission perm)
        {
            // Bits that perm override-grants are removed from this granted set, and bits it
            // override-denies are removed from this denied set.
            RemoveGranted(perm.OverrideGranted);
            RemoveDenied(perm.OverrideDenied);
        }

        Permissions mGranted = Permissions.NO_PERMISSIONS;
        Permissions mDenied = Permissions.NO_PERMISSIONS;
        Permissions mOverrideGranted = Permissions.NO_PERMISSIONS;
        Permissions mOverrideDenied = Permissions.NO_PERMISSIONS;
    }
}
