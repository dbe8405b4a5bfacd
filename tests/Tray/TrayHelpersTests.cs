/*
 * Covers two small helpers. RunCommand.ForArguments returns a program's output, or an empty string
 * when the program cannot start. AvatarImage.GetInitials builds initials from a user name.
 */
using AppUiFramework.Controls;
using VcsTray.Startup;
using Xunit;

namespace Codice.Tests.Tray
{
    public class TrayHelpersTests
    {
        [Fact]
        public void RunCommandHandsBackWhatTheProgramWrote()
        {
            Assert.Equal("hello", RunCommand.ForArguments("/bin/sh", " -c \"echo hello\"").Trim());
        }

        [Fact]
        public void RunCommandOfAMissingProgramGivesNothing()
        {
            // A program that cannot start does not throw; the helper returns empty text instead.
            Assert.Equal(string.Empty, RunCommand.ForArguments("/no/such/program", " x"));
        }

        [Fact]
        public void AvatarShowsTheInitialsOfTheUserName()
        {
            Assert.Equal("JD", AvatarImage.GetInitials("john.doe@example.com"));
            Assert.Equal("A", AvatarImage.GetInitials("alice"));
            // A blank name gives no initials rather than an exception.
            Assert.Equal(string.Empty, AvatarImage.GetInitials(" "));
        }
    }
}
