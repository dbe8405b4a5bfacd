/*
 * Turns the value text of a filetypes.conf rule into a FileType, accepting txt or text for Text
 * and bin or binary for Binary. The comparison ignores case, so "BIN" and "Text" both parse.
 */
using System;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class FileTypeParser :
        ITryParsePathValue<FileType>
    {
        bool ITryParsePathValue<FileType>.
            TryParse(ReadOnlySpan<char> valueSpan, out FileType value)
        {
            if (valueSpan.Equals(BIN_TYPE,
                    StringComparison.OrdinalIgnoreCase) ||
                valueSpan.Equals(BIN_TYPE_LONG,
                    StringComparison.OrdinalIgnoreCase))
            {
                value = FileType.Binary;
                return true;
            }

            if (valueSpan.Equals(TEXT_TYPE,
                    StringComparison.OrdinalIgnoreCase) ||
                valueSpan.Equals(TEXT_TYPE_LONG,
                    StringComparison.OrdinalIgnoreCase))
            {
                value = FileType.Text;
                return true;
            }

            // Any other word, including an empty value, fails with value set to Unknown.
            value = FileType.Unknown;
            return false;
        }

        const string TEXT_TYPE = "txt";
        const string TEXT_TYPE_LONG = "text";
        const string BIN_TYPE = "bin";
        const string BIN_TYPE_LONG = "binary";
    }
}
