using Xunit;

using Codice.Client.Cm;
using Codice.CM.Common;

namespace Codice.Tests.Cmd
{
    /// <summary>
    /// The texts that cm prints come from the localization files shipped beside the program.
    /// </summary>
    public class CmTextsTests
    {
        [Fact]
        public void HelpAndMessagesAreReadFromTheShippedFiles()
        {
            string usage = CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKIN") +
                CmHelpLocalization.GetString("CMD_USAGE_CHECKIN");

            Assert.StartsWith("Stores changes in the repository.", usage);
            Assert.Contains("cm checkin | ci", usage);
            Assert.Equal(
                "Command foo not found. Type 'cm showcommands' to list the commands.",
                CmLocalization.GetString(CmLocalization.Name.MsgCommandnotfound, "foo"));
        }
    }
}
