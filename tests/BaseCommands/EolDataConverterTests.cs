/*
 * Feeds text to an EolDataConverter in chunks, one Convert call per chunk with no final flush, and
 * joins the decoded outputs. Each expected string therefore covers both the line-end rewrite and a
 * CR or CRLF that spans a chunk border.
 */
using System.Text;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.Utils;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class EolDataConverterTests
    {
        [Fact]
        public void ConvertsLineEndsOfEachEncodingAcrossChunks()
        {
            // A CRLF split between two chunks still gives one line end.
            Assert.Equal("a\nb\nc\n", Convert(Encoding.ASCII, EolConversion.LF, "a\r", "\nb\rc\n"));
            // No call follows the last chunk, so a trailing CR is converted by the call that reads
            // it: "b\r" ends as "b\r\n".
            Assert.Equal("a\r\nb\r\n", Convert(Encoding.ASCII, EolConversion.CRLF, "a\n", "b\r"));

            // UTF-16 is told by its byte order mark and converted per code unit.
            Encoding utf16 = new UnicodeEncoding(false, true);
            Assert.Equal("\ufeffx\ny\n", Convert(utf16, EolConversion.LF, "\ufeffx\r\ny\r"));
        }

        static string Convert(Encoding encoding, EolConversion conversion, params string[] chunks)
        {
            EolDataConverter converter = new EolDataConverter(conversion, HashAlgorithmType.Md5);
            StringBuilder result = new StringBuilder();

            foreach (string chunk in chunks)
            {
                byte[] data = encoding.GetBytes(chunk);
                byte[] output = new byte[data.Length * 4];
                int outputLength;

                converter.Convert(data, data.Length, output, out outputLength);
                result.Append(encoding.GetString(output, 0, outputLength));
            }

            return result.ToString();
        }
    }
}
