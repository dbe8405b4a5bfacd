using Codice.Client.BaseCommands.Update;
using Codice.CM.Common;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class AreCompatibleTypesTests
    {
        [Fact]
        public void UpdateKeepsAnItemOnlyWhenItsTypeChangeFitsTheDisk()
        {
            // A directory never turns into a file in place, nor a file into a directory.
            Assert.False(AreCompatibleTypes.Revisions(Rev(EnumRevisionType.enDirectory), Rev(EnumRevisionType.enTextFile), true));
            Assert.False(AreCompatibleTypes.Revisions(Rev(EnumRevisionType.enBinaryFile), Rev(EnumRevisionType.enDirectory), true));

            Assert.True(AreCompatibleTypes.Revisions(Rev(EnumRevisionType.enTextFile), Rev(EnumRevisionType.enBinaryFile), false));

            // A symlink fits a file only where symlinks are handled as files.
            Assert.True(AreCompatibleTypes.Revisions(Rev(EnumRevisionType.enSymLink), Rev(EnumRevisionType.enTextFile), true));
            Assert.False(AreCompatibleTypes.Revisions(Rev(EnumRevisionType.enTextFile), Rev(EnumRevisionType.enSymLink), false));

            Assert.False(AreCompatibleTypes.Revisions(null, Rev(EnumRevisionType.enTextFile), true));
        }

        static RevisionInfo Rev(EnumRevisionType type)
        {
            RevisionInfo result = new RevisionInfo();
            result.Type = type;
            return result;
        }
    }
}
