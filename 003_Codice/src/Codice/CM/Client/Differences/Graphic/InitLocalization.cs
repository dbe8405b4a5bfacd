/*
 * Reads the UI language from the merge tool configuration, using an empty string when reading it
 * throws. It applies that language to the differences, merge tool and XDiff localizations and
 * returns the language it used.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class InitLocalization
    {
        public static string Init()
        {
            string selectedLanguage = null;
            try
            {
                selectedLanguage = MergetoolGui.ToolConfig.GetLanguage();
            }
            catch
            {
                selectedLanguage = string.Empty;
            }

            InitWithLanguage(selectedLanguage);
            return selectedLanguage;
        }

        public static void InitWithLanguage(string language)
        {
            DifferencesLocalization.SetLanguage(language);
            MergetoolGui.MergetoolLocalization.SetLanguage(language);
            XDiffGui.XDiffLocalization.SetLanguage(language);
        }
    }
}
