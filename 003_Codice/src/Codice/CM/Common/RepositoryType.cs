/*
 * Repository kinds as bytes with implicit values and Unknown at 0; appending keeps existing
 * numbers, but inserting a member shifts those after it.
 */
namespace Codice.CM.Common
{
    public enum RepositoryType : byte
    {
        Unknown,
        VCS,
        WorkspaceStorage,
        BuildArtifacts,
        BuildCache,
        AssetsStorage,
        Project,
        UnityPipeline,
        Workbench,
    }
}
