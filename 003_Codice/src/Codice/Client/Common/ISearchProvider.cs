namespace Codice.Client.Common
{
    public interface ISearchProvider
    {
        void StartSearch(string searchPattern, ISearchNotifier searchNotifier);
    }
}
