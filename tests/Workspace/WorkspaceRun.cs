using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// The cm program run in a workspace folder (commands that work on the current workspace),
    /// with the fixture's HOME; and new workspaces on the fixture's server.
    /// </summary>
    static class WorkspaceRun
    {
        internal static (int, string) Cm(RepositoryServerFixture fixture, string dir, params string[] args)
        {
            return fixture.CmIn(fixture.Home, dir, args);
        }

        internal static string Ok(RepositoryServerFixture fixture, string dir, params string[] args)
        {
            (int code, string output) = Cm(fixture, dir, args);
            Assert.True(code == 0, string.Join(" ", args) + ": " + output);
            return output;
        }

        // A new workspace (and its repository first, if asked) in a scratch folder.
        internal static string NewWorkspace(RepositoryServerFixture fixture, string rep, string name, bool createRep)
        {
            if (createRep)
                Assert.Equal(0, fixture.Cm("repo", "create", fixture.Address, rep).Item1);

            string path = Directory.CreateTempSubdirectory().FullName;
            (int code, string output) = fixture.Cm(
                "wk", "create", name, path, "--repository=" + rep + "@" + fixture.Address);
            Assert.True(code == 0, output);
            return path;
        }

        // A workspace with a.txt, src/main.c and src/readme.md checked in as cs:1.
        internal static string NewCheckedInWorkspace(RepositoryServerFixture fixture, string rep, string name)
        {
            string wk = NewWorkspace(fixture, rep, name, true);
            Directory.CreateDirectory(Path.Combine(wk, "src"));
            File.WriteAllText(Path.Combine(wk, "a.txt"), "hello\nworld\n");
            File.WriteAllText(Path.Combine(wk, "src", "main.c"), "int main;\n");
            File.WriteAllText(Path.Combine(wk, "src", "readme.md"), "readme\n");
            Ok(fixture, wk, "add", "-R", "a.txt", "src");
            Ok(fixture, wk, "ci", "-c", "first");
            return wk;
        }
    }
}
