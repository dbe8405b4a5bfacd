using Codice.CM.Common;

namespace Codice.Client.Common.FsNodeReaders
{
    public interface IBuildIsRelevantNewChange
    {
        IIsRelevantNewChange Build(WorkspaceInfo wkInfo);
        IIsRelevantNewChange BuildIgnoringChangedDirs(WorkspaceInfo wkInfo);
    }
}
