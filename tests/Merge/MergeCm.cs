using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// A repository with a workspace on it, for the merge-area tests.
    /// </summary>
    internal static class MergeCm
    {
        // A new repository and a workspace on it holding a.txt and b.txt in cs:1.
        internal static string NewWorkspace(RepositoryServerFixture fixture, string rep)
        {
            string wk = Directory.CreateTempSubdirectory().FullName;
            WorkspaceRun.Ok(fixture, wk, "repo", "create", fixture.Address, rep);
            WorkspaceRun.Ok(fixture, wk, "wk", "create", rep + "_wk", wk, "--repository=" + rep + "@" + fixture.Address);
            Write(wk, "a.txt", "line1\nline2\nline3\n");
            Write(wk, "b.txt", "b1\n");
            WorkspaceRun.Ok(fixture, wk, "add", "a.txt", "b.txt");
            WorkspaceRun.Ok(fixture, wk, "ci", "-c", "first");
            return wk;
        }

        internal static void Write(string wk, string name, string content)
        {
            File.WriteAllText(Path.Combine(wk, name), content);
        }
    }
}
