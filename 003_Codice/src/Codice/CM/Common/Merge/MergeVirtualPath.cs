/*
 * Builds and recognises temporary names for an item in its own folder by appending "_", the item
 * id, "_" and the fixed VIRTUAL_PATH_SUFFIX to the item name.
 */
using System;

namespace Codice.CM.Common.Merge
{
    public class MergeVirtualPath
    {
        public const string VIRTUAL_PATH_SUFFIX = "8A406708-28BF-4c7e-BB71-DF6179473868";

        /// <summary>
        /// Example: "/a/f.txt" with id 42 becomes "/a/f.txt_42_" followed by the suffix. Guid item
        /// ids, which xlink differences use, are rejected with NotSupportedException.
        /// </summary>
        public static string GetVirtualPath(string cmPath, object itemId)
        {
            if (itemId is Guid)
                throw new NotSupportedException(string.Format(
                    "Can't rename [{0}] xlink, the operation is not supported. Contact with the support team at support@helpdesk.example to get more help about this scenario.",
                        cmPath));

            string parent = MergePathOperations.GetParent(cmPath);
            string virtualName = string.Format("{0}{1}",
                MergePathOperations.GetName(cmPath),
                GetVirtualSuffix(itemId));

            return MergePathOperations.CombineCmPath(parent, virtualName);
        }

        static string GetVirtualSuffix(object itemId)
        {
            return string.Format("_{0}_{1}",
                itemId.ToString(), VIRTUAL_PATH_SUFFIX);
        }

        /// <summary>
        /// Matches only the suffix for this item id; null or empty paths are not virtual.
        /// </summary>
        public static bool IsVirtualPath(string cmPath, object itemId)
        {
            if ((object)cmPath == null || cmPath == string.Empty)
                return false;

            string nameToCheck = MergePathOperations.GetName(cmPath);

            return nameToCheck.EndsWith(GetVirtualSuffix(itemId));
        }

        /// <summary>
        /// Cuts at the first occurrence of this item's suffix, turning the example back into
        /// "/a/f.txt"; paths without the suffix come back unchanged.
        /// </summary>
        public static string GetRealPath(string cmVirtualPath, object itemId)
        {
            if ((object)cmVirtualPath == null || cmVirtualPath == string.Empty)
                return cmVirtualPath;

            string suffix = GetVirtualSuffix(itemId);
            int suffixPos = cmVirtualPath.IndexOf(suffix);
            if (suffixPos < 0)
                return cmVirtualPath;

            return cmVirtualPath.Substring(0, suffixPos);
        }
    }
}
