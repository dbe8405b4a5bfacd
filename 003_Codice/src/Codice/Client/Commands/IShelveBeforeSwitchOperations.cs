/*
 * Contract for shelving before a switch: ApplyLocalChanges returns a list of paths,
 * ShelvePendingChanges returns a long, and UndoPendingChanges takes the same kind of path list.
 */
using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    public interface IShelveBeforeSwitchOperations
    {
        List<string> ApplyLocalChanges(WorkspaceInfo wkInfo);
        long ShelvePendingChanges(
            WorkspaceInfo wkInfo, List<string> localPathsToInclude);
        void UndoPendingChanges(
            WorkspaceInfo wkInfo, List<string> localPathsToInclude);
    }
}
