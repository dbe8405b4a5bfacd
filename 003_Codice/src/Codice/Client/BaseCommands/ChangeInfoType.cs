/*
 * Static predicates that classify a ChangeInfo by its ChangeTypes flags, its xlink and revision
 * fields, and its DataType. Tests that accept any of several flags use ContainsAny, while
 * single-flag tests use AreAllSet. GetType turns the revision data type into a short three-letter
 * tag.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class ChangeInfoType
    {
        /// <summary>
        /// True only for entries that are neither xlinks nor directories, such as a plain text or
        /// binary file; it reads the IsXlink property, not the ClientXLink check done by IsXLink
        /// below.
        /// </summary>
        public static bool HasDiffInfo(ChangeInfo changeInfo)
        {
            return !changeInfo.IsXlink && !changeInfo.IsDirectory;
        }

        public static bool IsXLink(ChangeInfo changeInfo)
        {
            return changeInfo.ClientXLink != null;
        }

        /// <summary>
        /// Any entry with a revision counts as controlled, whatever its change flags say.
        /// </summary>
        public static bool IsControlled(ChangeInfo changeInfo)
        {
            return changeInfo.RevInfo != null;
        }

        /// <summary>
        /// True when any one of the five flags is set, so private and ignored entries count as
        /// local changes too.
        /// </summary>
        public static bool IsLocalChange(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.ContainsAny(changeInfo.ChangeTypes,
                ChangeTypes.Private |
                    ChangeTypes.LocallyDeleted |
                    ChangeTypes.Changed |
                    ChangeTypes.LocallyMoved |
                    ChangeTypes.Ignored);
        }

        /// <summary>
        /// A private entry counts as added even when the Added flag is not set.
        /// </summary>
        public static bool IsAdded(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.ContainsAny(changeInfo.ChangeTypes,
                ChangeTypes.Private | ChangeTypes.Added);
        }

        public static bool IsCopied(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.AreAllSet(changeInfo.ChangeTypes, ChangeTypes.Copied);
        }

        public static bool IsMoved(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.ContainsAny(changeInfo.ChangeTypes, 
                ChangeTypes.LocallyMoved | ChangeTypes.Moved);
        }

        public static bool IsDeleted(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.ContainsAny(changeInfo.ChangeTypes,
                ChangeTypes.Deleted | ChangeTypes.LocallyDeleted);
        }

        public static bool IsIgnored(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.AreAllSet(changeInfo.ChangeTypes, ChangeTypes.Ignored);
        }

        public static bool IsPrivate(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.AreAllSet(changeInfo.ChangeTypes, ChangeTypes.Private);
        }

        public static bool IsHiddenChanged(ChangeInfo changeInfo)
        {
            return ChangeTypesOperator.AreAllSet(changeInfo.ChangeTypes, ChangeTypes.HiddenChanged);
        }

        /// <summary>
        /// Text, binary, directory and symlink types get their own tag; any other data type falls
        /// through to the same "bin" tag as binary files.
        /// </summary>
        public static string GetType(ChangeInfo changeInfo)
        {
            switch(changeInfo.DataType)
            {
                case  EnumRevisionType.enTextFile:
                    return "txt";
                case EnumRevisionType.enBinaryFile:
                    return "bin";
                 case EnumRevisionType.enDirectory:
                    return "dir";
                case EnumRevisionType.enSymLink:
                    return "lnk";
            }

            return "bin";
        }

        /// <summary>
        /// ClientXLink is checked for null first, so an entry without an xlink returns false.
        /// </summary>
        public static bool IsUnresolvedXLink(ChangeInfo changeInfo)
        {
            return changeInfo.ClientXLink != null && changeInfo.ClientXLink.IsUnresolved;
        }
    }
}
