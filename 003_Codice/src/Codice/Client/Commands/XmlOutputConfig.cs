/*
 * Output settings for XML: an encoding and an optional target file.
 */
using System.Text;

namespace Codice.Client.Commands
{
    public class XmlOutputConfig
    {
        public Encoding Encoding;
        public string OutputFile;

        /// <summary>
        /// True when OutputFile is neither null nor empty.
        /// </summary>
        public bool FlushToFile()
        {
            return !string.IsNullOrEmpty(OutputFile);
        }
    }
}
