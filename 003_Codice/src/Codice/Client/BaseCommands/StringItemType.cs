using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Maps revision types to localized display strings and back. Both directions go through the
    /// same five strings, so the text shown for a type is exactly the text accepted when parsing it
    /// back.
    /// </summary>
    public class StringItemType
    {
        /// <summary>
        /// These static fields are filled once, when the class is first used, with the localization
        /// in effect at that moment. They are public and not readonly, so other code can reassign
        /// them.
        /// </summary>
        public static string BIN_FILE = BaseCommandsLocalization.GetString(
          BaseCommandsLocalization.Name.MsgBinaryFile);

        public static string DIRECTORY = BaseCommandsLocalization.GetString(
          BaseCommandsLocalization.Name.MsgDirectory);

        public static string TXT_FILE = BaseCommandsLocalization.GetString(
          BaseCommandsLocalization.Name.MsgTextFile);

        public static string SYMLINK = BaseCommandsLocalization.GetString(
          BaseCommandsLocalization.Name.MsgLinkFile);

        public static string UNKNOWN = BaseCommandsLocalization.GetString(
          BaseCommandsLocalization.Name.MsgUnknown);

        public static string GetItemType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enBinaryFile: return BIN_FILE;
                case EnumRevisionType.enDirectory: return DIRECTORY;
                case EnumRevisionType.enTextFile: return TXT_FILE;
                case EnumRevisionType.enSymLink: return SYMLINK;
                // Every enum value without a case here shows as UNKNOWN.
                default: return UNKNOWN;
            }
        }

        /// <summary>
        /// The reverse lookup tries each enum value in declaration order and compares its display
        /// string with an exact, case-sensitive Equals. The first match wins, so the UNKNOWN text
        /// maps to the first value in the enum that displays as UNKNOWN.
        /// </summary>
        internal static EnumRevisionType GetItemTypeEnum(string type)
        {
            foreach (EnumRevisionType revType in Enum.GetValues(typeof(EnumRevisionType)))
            {
                string typeAsString = GetItemType(revType);

                if (typeAsString.Equals(type))
                {
                    return revType;
                }
            }

            // Text that matches no display string throws INVALID_REVISION_TYPE. A null argument
            // fails every Equals check and ends here too.
            throw new CmException("INVALID_REVISION_TYPE", type);
        }
    }
}
