namespace Codice.Client.Common
{
    public interface ISearchNotifier
    {
        bool IsCancelled();
        void NotifySearchResult(SearchResult searchResult);
    }
}
