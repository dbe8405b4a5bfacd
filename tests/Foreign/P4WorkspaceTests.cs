/*
 * Parses a client spec with tab-separated fields, an exclusion view line and a view line whose
 * paths hold spaces in quotes, then checks that ToString writes the LineEnd, Options and View
 * fields back in the same form.
 */
using Codice.Foreign.P4.Tasks.CommandLine;
using Xunit;

namespace Codice.Tests.Foreign
{
    public class P4WorkspaceTests
    {
        [Fact]
        public void ClientSpecKeepsItsViewAndLineEndWhenWrittenBack()
        {
            P4Workspace workspace = new P4Workspace();
            workspace.Parse(
                "Client:\tws\n\nOwner:\tme\n\nRoot:\t/tmp/ws\n\n" +
                "Options:\tnoallwrite clobber nocompress unlocked nomodtime normdir\n\n" +
                "LineEnd:\tunix\n\nView:\n" +
                "\t//depot/a/... //ws/a/...\n" +
                "\t-//depot/a/x/... //ws/a/x/...\n" +
                "\t\"//depot/b c/...\" \"//ws/b c/...\"\n");

            string spec = workspace.ToString();

            Assert.Contains("LineEnd:\tunix", spec);
            Assert.Contains("Options:\tnoallwrite clobber nocompress unlocked nomodtime normdir", spec);
            // Line ends are turned to LF first, so the view check holds whether ToString writes
            // CRLF or LF.
            Assert.Contains(
                "View:\n\t//depot/a/... //ws/a/...\n" +
                "\t-//depot/a/x/... //ws/a/x/...\n" +
                "\t\"//depot/b c/...\" \"//ws/b c/...\"", spec.Replace("\r\n", "\n"));
        }
    }
}
