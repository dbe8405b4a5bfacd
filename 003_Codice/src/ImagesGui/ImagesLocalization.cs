/*
 * Looks up translated text for the image preview and image diff screens. It builds one translator
 * lazily and keeps it until SetLanguage picks a new culture. Each lookup falls back to the enum
 * member's name when the translator has no text for it. The formatting overload fills placeholders
 * in the translated text with the given arguments. ImageWindowTitle uses that overload to put a
 * file name into the diff window title.
 */
using System.Text;

using Codice.Utils;

namespace ImagesGui
{
    public static class ImagesLocalization
    {
        public enum Name
        {
            FsPropertiesName,
            FsPropertiesFullPath,
            FsPropertiesAttributes,
            FsPropertiesDirectory,
            FsPropertiesSize,
            FsPropertiesCreated,
            FsPropertiesModified,
            FsPropertiesLastAccess,
            FsPropertiesFileAttributes,
            PreviewRequestError,
            ZoomInTooltip,
            ZoomOutTooltip,
            ZoomOriginalSizeTooltip,
            ZoomToFitTooltip,
            ImageDiffOnionSkinMode,
            ImageDiffSideBySideMode,
            ImageDiffDifferencesMode,
            ImageDiffSwipeMode,
            ImageDiffShowProperties,
            ImageDiffHideProperties,
            ImageDiffModeTooltip,
            ImageDiffPropertiesTooltip,
            LoadingImages,
            CalculatingImageDifferences,
            ImageDiffWindowTitle,
            CannotLoadImage
        }

        public static void SetLanguage(string language)
        {
            mLanguage = language;
            // Dropping the cached translator makes the next GetString build a new one for the new
            // culture, so strings already shown keep their old language.
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            // When no translation exists, the enum name itself becomes the format string, so the
            // arguments have no placeholder to fill.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string result = string.Empty;
            result = GetTranslator("images", mLanguage).Translate(name);
            // A null or empty translation falls back to the member name, for example
            // "CannotLoadImage", so the caller gets readable text instead of an empty label.
            if (string.IsNullOrEmpty(result))
                return name.ToString();

            return result;
        }

        private static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            if (mTranslator == null)
            {
                // Built once from the "images" localization file for the culture stored at that
                // moment. Later lookups reuse it until SetLanguage clears it.
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(
                    fileName, //IPA don't localize
                    culture);
            }

            return mTranslator;
        }

        private static string mLanguage;
        private static LocalizationTranslator<Name> mTranslator;
    }

    public static class ImageWindowTitle
    {
        public static string GetWindowTitle(string file)
        {
            // The file argument fills the placeholder in the translated title text.
            return ImagesLocalization.GetString(
                ImagesLocalization.Name.ImageDiffWindowTitle, file);
        }
    }
}
