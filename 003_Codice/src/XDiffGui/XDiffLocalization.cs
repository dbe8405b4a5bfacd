/*
 * Provides localized strings for the XDiff user interface, keyed by the Name enum. A translator
 * for the "xdiff" localization file is built on the first lookup and cached in a static field.
 * SetLanguage stores the culture and discards the cached translator, so the next lookup rebuilds
 * it for the new language.
 */
using Codice.Utils;

namespace XDiffGui
{
    public static class XDiffLocalization
    {
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            // Translates first and then formats, so placeholders in the translated text are filled
            // from args.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string result = GetTranslator("xdiff", mLanguage).Translate(name);
            // A null or empty translation falls back to the enum member name, so NoDifferences
            // yields "NoDifferences".
            return string.IsNullOrEmpty(result) ? name.ToString() : result;
        }

        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            // The culture argument is used only when building; while a translator is cached, any
            // culture passed here is ignored.
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(fileName, culture);
            }

            return mTranslator;
        }

        static LocalizationTranslator<Name> mTranslator;
        static string mLanguage;

        public enum Name
        {
            SemanticOutline,
            ExpandSemanticOutlineTooltip,
            CollapseSemanticOutlineTooltip,
            MacSemanticOutlineToggleButtonTooltip,
            NoDifferences,
            DifferencesTreeViewCategoryHeader,
            DifferencesTreeViewCategoryAdded,
            DifferencesTreeViewCategoryMultifileMoved,
            DifferencesTreeViewCategoryMoved,
            DifferencesTreeViewCategoryChanged,
            DifferencesTreeViewCategoryDeleted,
            DifferencesTreeViewCategoryRenamed,
            SemanticDiffsNotEditable,
            UnableCalculateSemanticDiffs,
            SemanticDiffButton,
            SemanticDiffButtonTooltip,
            VisualDiffButton,
            VisualDiffButtonTooltip,
            SkipFormatChangesButton,
            SkipFormatChangesButtonTooltip,
            ReformatButton,
            ReformatButtonTooltip,
            TextDiffButton,
            TextDiffButtonTooltip,
            CopyToClipboard,
            FileEditedSaveChanges,
            Days,
            Hours,
            Minutes,
            Seconds,
            ToggleOutlineButton
        }
    }
}
