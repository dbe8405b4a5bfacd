/*
 * Adds ClientMachine and WorkspaceName strings to ObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class WorkspaceSpec : ObjectSpec
    {
        public string ClientMachine;
        public string WorkspaceName;
    }
}
