/*
 * A directory child entry that carries an Xlink and is never a directory. Static helpers test a
 * plain ChildItem for this type and unwrap its Xlink.
 */
using System;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    [Serializable]
    public class ChildXlink : ChildItem
    {
        public Xlink Xlink;

        public ChildXlink()
        {
            IsDirectory = false;
        }

        /// <summary>
        /// Passes the Xlink's name and -1 as the base constructor's third argument.
        /// </summary>
        public ChildXlink(Xlink xlink, long dirRevId, int itemFSProtection)
            : base(xlink.Name, dirRevId, -1, itemFSProtection)
        {
            IsDirectory = false;
            Xlink = xlink;
        }

        public static bool IsChildXlinkInfo(ChildItem childItem)
        {
            return childItem is ChildXlink;
        }

        public static Xlink GetXlink(ChildItem childItem)
        {
            // Any other ChildItem makes the cast yield null, so this throws
            // NullReferenceException. Callers should check with IsChildXlinkInfo first.
            return (childItem as ChildXlink).Xlink;
        }

    }
}
