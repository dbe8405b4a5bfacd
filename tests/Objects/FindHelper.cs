using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Objects
{
    static class FindHelper
    {
        // cm find KIND [WHERE] on the repository, with the format and no total line.
        internal static string Find(
            this RepositoryServerFixture fixture, string rep, string kind, string where, string format)
        {
            (int code, string output) = fixture.Cm("find", kind, where,
                "on repository '" + rep + "'", "--format=" + format, "--nototal");
            Assert.True(code == 0, output);
            return output;
        }
    }
}
