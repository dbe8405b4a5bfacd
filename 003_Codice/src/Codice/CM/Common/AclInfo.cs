/*
 * Serializable access control records. An ACL has an id, the object it was created for, its
 * entries and the ACLs it inherits from.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class AclEntry
    {
        public SEID Seid;
        /// <summary>
        /// Initialized here, so a new entry always starts with a Permission object.
        /// </summary>
        public Permission Perm = new Permission();
    }

    [Serializable]
    public class AclInfo
    {
        public long AclId;
        public ObjectInfo CreatorObject; // Item, Branch, Label, Revision
        public AclEntry[] Entries;

        public AclInfo[] Inheritance;

        public bool bSecuredObjectIsCreator;
    }

    [Serializable]
    public class AclInheritanceEntry
    {
        public long AclId;
    }
}
