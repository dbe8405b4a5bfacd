/*
 * Top-level selector for a workspace, holding an array of repository selectors.
 */
namespace Codice.CM.Common.Selectors
{
    public class WorkspaceSelector
    {
        public RepositorySelector[] Selectors;
    }
}
