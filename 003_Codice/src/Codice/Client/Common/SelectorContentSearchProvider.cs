/*
 * Searches a selector's tree content depth first. It reports every node whose name matches the
 * pattern and descends into directory nodes. Cancellation is checked before and after reading
 * children and around each notification, so a cancelled search stops within one node.
 */
using Codice.CM.Common.Tree;
using Codice.Client.Commands;

namespace Codice.Client.Common
{
  public class SelectorContentSearchProvider : ISearchProvider
  {
    public SelectorContentSearchProvider(TreeContent selectorContent)
    {
      mTreeContent = selectorContent;
    }

    public void StartSearch(string searchPattern, ISearchNotifier searchNotifier)
    {
      // The root itself is never matched, and its children start with an empty parent path.
      SearchRecurse(string.Empty, mTreeContent.Tree, searchPattern, searchNotifier);
    }

    void SearchRecurse(
      string path, TreeNode node, string searchPattern, ISearchNotifier searchNotifier)
    {
      if (searchNotifier.IsCancelled())
        return;

      System.Collections.IEnumerable childNodes = node.Children;

      if (searchNotifier.IsCancelled())
        return;

      if (childNodes == null)
        return;

      foreach (TreeNode child in childNodes)
      {
        if (IsMatch(child, searchPattern))
        {
          if (searchNotifier.IsCancelled())
            return;

          NotifySearchResult(path, child, searchNotifier);
        }

        if (searchNotifier.IsCancelled())
          return;

        if (IsDirectory(child))
        {
          // Example: a.cs inside the top-level directory src is reported with full path
          // "/src/a.cs" and parent "/src". A top-level match gets parent "".
          SearchRecurse(
            path + '/' + child.Name, child, searchPattern, searchNotifier);
        }
      }
    }

    bool IsDirectory(TreeNode child)
    {
      if (child == null)
        return false;

      // Nodes without revision info count as files, so they are reported when they match but are
      // never descended into.
      if (child.RevInfo == null)
        return false;

      return child.RevInfo.Type == CM.Common.EnumRevisionType.enDirectory;
    }

    void NotifySearchResult(
      string path, TreeNode child, ISearchNotifier searchNotifier)
    {
      string fullPath = path + '/' + child.Name;
      string parentDirectory = path;

      SearchResult searchResult = new PathSearchResult(
        child.Name, new string[] { parentDirectory }, fullPath, IsDirectory(child));

      searchNotifier.NotifySearchResult(searchResult);
    }

    bool IsMatch(TreeNode child, string searchPattern)
    {
      return SearchPathUtils.IsMatch(child.Name, searchPattern);
    }

    Codice.Client.Commands.TreeContent mTreeContent;
  }
}
