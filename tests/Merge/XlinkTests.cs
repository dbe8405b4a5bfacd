/*
 * Checks that an xlink made in one repository's workspace is expanded by another workspace's
 * update. The link first points at changeset 1 of the linked repository, then, after an edit and a
 * check-in, at changeset 2. The test runs cm through MergeCm and WorkspaceRun against the shared
 * RepositoryServer collection fixture.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm xlink create and edit, checked in, and the update of another workspace that expands
    /// the xlink to its target changeset, against the stand-in server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class XlinkTests
    {
        public XlinkTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void AnUpdateExpandsTheXlinkAtItsTarget()
        {
            string lib = MergeCm.NewWorkspace(mFixture, "xl_lib");
            MergeCm.Write(lib, "a.txt", "lib v2\n");
            WorkspaceRun.Ok(mFixture, lib, "ci", "-c", "v2", "--all");
            string app = MergeCm.NewWorkspace(mFixture, "xl_app");
            // The repository-and-server suffix that is appended to cs:1 or cs:2 to form the link
            // target, for example cs:1@xl_lib@ followed by the fixture address.
            string target = "@xl_lib@" + mFixture.Address;

            Assert.Contains("xlink:libs:/@1" + target,
                WorkspaceRun.Ok(mFixture, app, "xlink", "libs", "/", "cs:1" + target));
            WorkspaceRun.Ok(mFixture, app, "ci", "-c", "xlink");

            string other = Directory.CreateTempSubdirectory().FullName;
            WorkspaceRun.Ok(mFixture, other, "wk", "create", "xl_other", other, "--repository=xl_app@" + mFixture.Address);
            WorkspaceRun.Ok(mFixture, other, "update");
            // After the first update, libs holds changeset 1 of xl_lib, not the lib v2 text
            // checked in as changeset 2.
            Assert.Equal("line1\nline2\nline3\n", File.ReadAllText(Path.Combine(other, "libs", "a.txt")));

            WorkspaceRun.Ok(mFixture, app, "xlink", "-e", "libs", "/", "cs:2" + target);
            WorkspaceRun.Ok(mFixture, app, "ci", "-c", "xlink to cs:2", "--all");
            WorkspaceRun.Ok(mFixture, other, "update");
            Assert.Equal("lib v2\n", File.ReadAllText(Path.Combine(other, "libs", "a.txt")));
            Assert.Contains("xlink:libs:/@2" + target, WorkspaceRun.Ok(mFixture, other, "xlink", "-s", "libs"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
