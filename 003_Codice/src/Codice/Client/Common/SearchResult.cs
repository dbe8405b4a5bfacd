/*
 * Plain data holders for search hits: a name, display parameters and a free-form tag.
 * PathSearchResult keeps its full path in the inherited tag, so FullPath returns null whenever the
 * tag holds something other than a string.
 */
namespace Codice.Client.Common
{
  public class SearchResult
  {
    public string Name
    {
      get { return mName; }
      set { mName = value; }
    }
    public string[] Parameters
    {
      get { return mParameters; }
      set { mParameters = value; }
    }
    public object Tag
    {
      get { return mTag; }
      set { mTag = value; }
    }

    public SearchResult(string name, string[] parameters, object tag)
    {
      mName = name;
      mParameters = parameters;
      mTag = tag;
    }

    protected string mName;
    protected string[] mParameters;
    protected object mTag;
  }

  public class PathSearchResult : SearchResult
  {
    public bool IsDirectory
    {
      get { return mIsDirectory; }
      set { mIsDirectory = value; }
    }
    public string FullPath
    {
      get { return mTag as string; }
      set { mTag = value; }
    }

    public PathSearchResult(
        string name, string[] parameters, string fullPath, bool isDirectory)
      : base(name, parameters, fullPath)
    {
      mIsDirectory = isDirectory;
    }

    bool mIsDirectory;
  }
}
