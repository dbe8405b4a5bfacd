namespace Codice.Client.Common
{
    public interface ICachedTreeNodeFinder
    {
        void ClearCache();
    }
}
