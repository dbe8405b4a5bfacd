/*
 * Check-in result. CreatedChangeset starts empty and CreatedChangesetId starts at -1, while the
 * xlink target, nodes and error start null.
 */
using System;

using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands
{
    public class WkCheckInResult : WkTriggerResult
    {
        public ClientXlink NewXlinkTarget;
        public WorkspaceTreeNode[] WkTreeNodes = null;
        public string CreatedChangeset = string.Empty;
        public long CreatedChangesetId = -1L;
        public Exception CiError;
    }
}
