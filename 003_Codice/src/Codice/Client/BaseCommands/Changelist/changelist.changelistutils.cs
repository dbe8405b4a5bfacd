/*
 * Names and option strings for changelist commands: the two built-in changelist names, the option
 * words and their "--" argument forms, and localized texts for an empty description and for
 * built-in lists. ReservedNames collects the built-in names, the option words and several other
 * plain words.
 */
namespace Codice.Client.BaseCommands.Changelist
{
    public class ChangeListConstants
    {
        /// <summary>
        /// Referring to const fields declared further down works because consts are compile-time
        /// values and do not depend on static initialization order.
        /// </summary>
        public static string[] ReservedNames = new string[]
        {
            DEFAULT_CLIST_NAME,
            HIDDEN_CHANGES_CLIST_NAME,
            PERSISTENT,
            NOT_PERSISTENT,
            NAME_FILE,
            NEW_NAME_FILE,
            DESC_FILE,
            "add",
            "rm",
            "edit",
            "list",
            "merge",
            "create",
            "delete"
        };

        /// <summary>
        /// Both texts are read from localization once, when the class's static fields are
        /// initialized, and keep that value afterwards.
        /// </summary>
        internal static string EMPTY_DESCRIPTION =
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ChangelistEmptyDescription);

        internal static string BUILT_IN =
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ChangelistBuiltIn);

        public const string DEFAULT_CLIST_NAME = "Default";
        public const string HIDDEN_CHANGES_CLIST_NAME = "Hidden changes";
        internal const string PERSISTENT = "persistent";
        internal const string NOT_PERSISTENT = "notpersistent";
        internal const string NAME_FILE = "namefile";
        internal const string NEW_NAME_FILE = "newnamefile";
        internal const string DESC_FILE = "descriptionfile";

        /// <summary>
        /// Each argument form is the option word with a "--" prefix; for example, PERSISTENT_ARG is
        /// "--persistent".
        /// </summary>
        public const string PERSISTENT_ARG = "--" + PERSISTENT;
        public const string NOT_PERSISTENT_ARG = "--" + NOT_PERSISTENT;
        public const string NAME_FILE_ARG = "--" + NAME_FILE;
        public const string NEW_NAME_FILE_ARG = "--" + NEW_NAME_FILE;
        public const string DESC_FILE_ARG = "--" + DESC_FILE;
    }
}
