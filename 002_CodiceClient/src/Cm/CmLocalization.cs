/*
 * Resolves localized UI strings from the "cm" localization file for the chosen language. The
 * translator is built lazily on the first lookup and cached in static state. Changing the language
 * drops the cached translator, so the next lookup rebuilds it for the new culture. A missing or
 * empty translation falls back to the enum member's name.
 */
using System.Reflection;
using Codice.Utils;

namespace Codice.Client.Cm
{
    public static class CmLocalization
    {
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            // Clearing the cache is what makes the new language take effect, because GetTranslator
            // only builds a translator when this field is null.
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            // The resolved text is used as the format string, so placeholders such as {0} in the
            // translation take args in order.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string txt = GetTranslation(name);
            // For example, an untranslated CmNewCertificate yields the text "CmNewCertificate", so
            // renaming an enum member changes this fallback text.
            return string.IsNullOrEmpty(txt) ? name.ToString() : txt;
        }

        static string GetTranslation(Name name)
        {
            return GetTranslator("cm", mLanguage).Translate(name);
        }

        static LocalizationTranslator<Name> GetTranslator(
            string fileName, string culture)
        {
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>
                    .BuildFromLocalizationFile(fileName, culture);
            }
            return mTranslator;
        }

        static string mLanguage;
        static LocalizationTranslator<Name> mTranslator;

        [Obfuscation(Exclude = true)]
        public enum Name
        {
            CmExistingCertificateChanged,
            CmExistingCertificateChangedPrompt,
            CmInvalidCertificateHostname,
            CmInvalidCertificateHostnamePrompt,
            CmInvalidCertuiResponse,
            CmNewCertificate,
            CmNewCertificatePrompt,
            CmdListCommandsAdditionalHeader,
            CmdListCommandsAdministrativeHeader,
            CmdListCommandsAutomationHeader,
            CmdListCommandsCommandTypes,
            CmdListCommandsEnd,
            CmdListCommandsEssentialHeader,
            CmdListCommandsSecurityHeader,
            CommentDeleteFailed,
            Description,
            EnterPassword,
            EnterUser,
            EnterUserCredentials,
            Group,
            LongName,
            MsgCommandnotfound,
            MsgError,
            SelectSignInProvider,
            SelectYourProviderToSignin,
            ShortName,
            MsgNocommands,
            OpenThisUrlInYourBrowser,
            User,
            WkUpgradeFinished,
            WkUpgradeStarted
        }
    }
}
