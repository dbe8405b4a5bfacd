/*
 * Writes the help tips a GuiHelpEvents holds back to a file when Stop is called.
 * GetPlasticFilePath places that file under the client's configuration location. Init pairs a file
 * with the events to save, such as those GuiHelpEvents.InitFromFile loaded from the same file.
 */
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticGui.Help
{
    /// <summary>
    /// Keeps the help file in step with the help tips seen: it is written when the program stops.
    /// </summary>
    public class SaveGuiHelpEvents
    {
        public static string GetPlasticFilePath()
        {
            return ConfigFileLocation.GetConfigFilePath(HELP_FILE_NAME);
        }

        public static SaveGuiHelpEvents Init(string file, GuiHelpEvents guiHelpEvents)
        {
            return new SaveGuiHelpEvents(file, guiHelpEvents);
        }

        public void Stop()
        {
            try
            {
                // GetShownEvents returns a copy taken under the set's lock, so the file is written
                // from a snapshot.
                File.WriteAllLines(mFile, mGuiHelpEvents.GetShownEvents());
            }
            catch (IOException ex)
            {
                // An IOException is only logged, not rethrown, so stopping carries on.
                mLog.WarnFormat("Cannot save the help events to '{0}': {1}", mFile, ex.Message);
            }
        }

        SaveGuiHelpEvents(string file, GuiHelpEvents guiHelpEvents)
        {
            mFile = file;
            mGuiHelpEvents = guiHelpEvents;
        }

        readonly string mFile;
        readonly GuiHelpEvents mGuiHelpEvents;

        const string HELP_FILE_NAME = "guihelp.conf";

        static readonly ILog mLog = LogManager.GetLogger("SaveGuiHelpEvents");
    }
}
