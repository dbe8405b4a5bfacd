using System.Collections.Generic;
using System.IO;

namespace PlasticGui.Help
{
    /// <summary>
    /// The help tips the user has already seen, one name a line in the help file.
    /// </summary>
    public class GuiHelpEvents
    {
        public static GuiHelpEvents InitFromFile(string file)
        {
            GuiHelpEvents result = new GuiHelpEvents();

            if (!File.Exists(file))
                return result;

            foreach (string line in File.ReadAllLines(file))
            {
                if (!string.IsNullOrWhiteSpace(line))
                    result.mShownEvents.Add(line.Trim());
            }

            return result;
        }

        internal IEnumerable<string> GetShownEvents()
        {
            lock (mShownEvents)
                return new List<string>(mShownEvents);
        }

        readonly HashSet<string> mShownEvents = new HashSet<string>();
    }
}
