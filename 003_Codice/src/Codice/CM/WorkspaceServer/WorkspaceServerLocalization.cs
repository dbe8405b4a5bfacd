/*
 * Translates WorkspaceServerLocalization.Name keys through one lazily built translator for the
 * "workspaceserver" localization file. When no translation is found, the key's name is used
 * instead. SetLanguage clears the translator so the next lookup rebuilds it for the new culture.
 */
using Codice.Utils;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceServerLocalization
    {
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        public static string GetString(
            WorkspaceServerLocalization.Name name, params object[] args)
        {
            // Formats the translated text, or the fallback key name, with args.
            return string.Format(GetString(name), args);
        }

        public static string GetString(WorkspaceServerLocalization.Name name)
        {
            string translation = GetTranslation(name);
            // A null or empty translation falls back to the enum name; for example,
            // CannotUndoAdded yields "CannotUndoAdded".
            return
                string.IsNullOrEmpty(translation) ? name.ToString() : translation;
        }

        private static string GetTranslation(WorkspaceServerLocalization.Name name)
        {
            return GetTranslator("workspaceserver", mLanguage).Translate(name);
        }

        static LocalizationTranslator<WorkspaceServerLocalization.Name> GetTranslator(
            string fileName, string culture)
        {
            // Built with the language that is current at first use; only SetLanguage resets it.
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<WorkspaceServerLocalization.Name>.
                    BuildFromLocalizationFile(fileName, culture);
            }
            return mTranslator;
        }

        static string mLanguage;
        static LocalizationTranslator<WorkspaceServerLocalization.Name> mTranslator;

        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        public enum Name
        {
            NotChange,
            CannotMergeMergeInProgress,
            CannotUndoAdded,
            CannotUndoCopied
        }
    }
}
