/*
 * Contract to write and read back two Guid-keyed maps of branches, hidden and visible, each with a
 * flag; Deserialize returns both through out parameters.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public interface IHiddenBranchSerializer
    {
        void Serialize(Dictionary<Guid, bool> hiddenBranches, Dictionary<Guid, bool> visibleBranches);

        void Deserialize(out Dictionary<Guid, bool> hiddenBranches, out Dictionary<Guid, bool> visibleBranches);
    }
}
