/*
 * Windows uses Encoding.Default, and other platforms use UTF-8 without a byte order mark.
 */
using System.Text;

namespace Codice.Utils
{
    public static class CmdRunnerEncoding
    {
        public static readonly Encoding Default = PlatformIdentifier.IsWindows() ?
            Encoding.Default : new UTF8Encoding(false);
    }
}
