/*
 * Holds the workspaces file name process-wide, defaulting to plastic.workspaces. volatile makes a
 * name set on one thread visible to the others.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspacesFile
    {
        public static void SetName(string name)
        {
            mName = name;
        }

        public static string GetName()
        {
            return mName;
        }

        private static volatile string mName = "plastic.workspaces";
    }
}
