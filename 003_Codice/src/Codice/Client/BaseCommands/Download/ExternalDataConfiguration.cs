using System.Collections;
using System.IO;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Reads the catalog of folders where external (archived) data may be found: one folder a
    /// line, as ExternalData appends them.
    /// </summary>
    internal static class ExternalDataConfiguration
    {
        /// <summary>
        /// The lines of the catalog, trimmed; empty when the catalog does not exist.
        /// </summary>
        internal static IList GetExternalDataLocations(string catalogFile)
        {
            ArrayList result = new ArrayList();

            if (!File.Exists(catalogFile))
                return result;

            foreach (string line in File.ReadAllLines(catalogFile))
                result.Add(line.Trim());

            return result;
        }
    }
}
