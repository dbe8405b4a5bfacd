/*
 * Feeds a multi-line selector text to SelectorManager.ParseSelector and checks the
 * WorkspaceSelector it returns: one repository rule holding two path rules, each with its branch,
 * changeset, checkout or label and its recursion flag. It then checks that a selector cut off
 * before a branch name, or inside an unclosed quoted name, makes the parse throw.
 */
using System;

using Codice.CM.Common.Selectors;
using Codice.CM.WorkspaceServer;
using Xunit;

namespace Codice.Tests.Common
{
    public class SelectorParserTests
    {
        [Fact]
        public void SelectorTextIsParsedIntoRepositoryAndItemRules()
        {
            // The text mixes a comment line, CRLF and LF line ends, upper, lower and mixed-case
            // keywords, and double and single quotes, so the assertions below show that each form
            // is accepted.
            WorkspaceSelector selector = SelectorManager.ParseSelector(
                "// main rule\r\n" +
                "REPOSITORY \"codice@localhost:8084\"\n" +
                "  path \"/\"\n" +
                "    Br \"/main/task1\" changeset \"42\"\n" +
                "    co \"/main/task1\"\n" +
                "  path \"/lib\" norecursive\n" +
                "    label 'BL_1'\n");

            RepositorySelector rep = Assert.Single(selector.Selectors);
            Assert.Equal("codice@localhost:8084", rep.name);
            Assert.Equal(2, rep.items.Length);

            Assert.Equal("/", rep.items[0].path);
            Assert.True(rep.items[0].recursive);
            Assert.Equal("/main/task1", rep.items[0].branch.name);
            Assert.Equal("42", rep.items[0].branch.changeset);
            Assert.Equal("/main/task1", rep.items[0].checkout.name);

            Assert.Equal("/lib", rep.items[1].path);
            Assert.False(rep.items[1].recursive);
            Assert.Equal("BL_1", rep.items[1].label.name);

            Assert.ThrowsAny<Exception>(
                () => SelectorManager.ParseSelector("repository \"r\" path \"/\" branch"));
            Assert.ThrowsAny<Exception>(
                () => SelectorManager.ParseSelector("repository \"r\" path \"/\" branch \"/main"));
        }
    }
}
