/*
 * Runs one search at a time on the thread pool through an ISearchProvider. The provider calls back
 * into this class to report results and to poll for cancellation. Results pile up in a buffer that
 * callers drain with GetSearchResults. A failure from the provider is stored for GetException
 * instead of being thrown. Starting a search or changing the provider first cancels the current
 * run and waits briefly on mFinishedEvent, which the worker sets when it ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codice.Client.Common
{
  public class Searcher : ISearchNotifier
  {
    public bool IsCancelled()
    {
      lock (mLock)
      {
        return mIsCancelled;
      }
    }

    public void NotifySearchResult(SearchResult searchResult)
    {
      lock (mSearchResults)
      {
        mSearchResults.Add(searchResult);
      }
    }

    public bool IsRunning()
    {
      lock (mLock)
      {
        return mIsRunning;
      }
    }

    public void SetSearchProvider(ISearchProvider provider)
    {
      // The current search is cancelled and waited on, for up to WAIT_TIMEOUT, before the provider
      // reference changes.
      StopSearchAndWait();

      mProvider = provider;
    }

    public List<SearchResult> GetSearchResults()
    {
      lock (mSearchResults)
      {
        // Copy and clear happen under one lock, so each result is returned by exactly one call
        // even while the provider keeps adding more.
        List<SearchResult> searchResults = Clone(mSearchResults);

        mSearchResults.Clear();

        return searchResults;
      }
    }

    public void Start(string searchPattern)
    {
      if (string.IsNullOrEmpty(searchPattern))
        return;

      if (mProvider == null)
        return;

      StopSearchAndWait();

      mSearchPattern = searchPattern;
      // Clears the previous run's exception, so GetException reflects only this run.
      SetException(null);

      lock (mSearchResults)
      {
        mSearchResults.Clear();
      }

      // Reset before queuing, so a Start or Stop right after this one waits for the new search.
      ResetEventReset();

      ThreadPool.QueueUserWorkItem(DoSearch);
    }

    public Exception GetException()
    {
      return mException;
    }

    public void SetCancelled(bool val)
    {
      lock (mLock)
      {
        mIsCancelled = val;
      }
    }

    void DoSearch(object state)
    {
      // IsRunning turns true only here on the pool thread, so just after Start it may still report
      // false.
      SetIsRunning(true);
      try
      {
        mProvider.StartSearch(mSearchPattern, this);
      }
      catch (Exception ex)
      {
        SetException(ex);
      }
      finally
      {
        // The event is set in finally, so waiters are released even when the provider throws.
        ResetEventSet();
        SetIsRunning(false);
      }
    }

    void ResetEventSet()
    {
      lock (mFinishedEvent)
      {
        mFinishedEvent.Set();
      }
    }

    void ResetEventReset()
    {
      lock (mFinishedEvent)
      {
        mFinishedEvent.Reset();
      }
    }

    void SetIsRunning(bool val)
    {
      lock (mLock)
      {
        mIsRunning = val;
      }
    }

    void SetException(Exception ex)
    {
      lock (mLock)
      {
        mException = ex;
      }
    }

    void StopSearchAndWait()
    {
      try
      {
        // Cancellation is raised only for the duration of the wait, and cleared in finally so the
        // next search does not start cancelled. The wait gives up after WAIT_TIMEOUT milliseconds,
        // and its result is ignored.
        SetCancelled(true);

        if (mFinishedEvent != null)
        {
          WaitHandle.WaitAll(new WaitHandle[] { mFinishedEvent }, WAIT_TIMEOUT, false);
        }
      }
      finally
      {
        SetCancelled(false);
      }
    }

    List<SearchResult> Clone(IList<SearchResult> searchResults)
    {
      List<SearchResult> clonedSearchResults = new List<SearchResult>();

      clonedSearchResults.AddRange(searchResults);

      return clonedSearchResults;
    }

    Exception mException;
    /// <summary>
    /// Starts signalled, so the first Start or SetSearchProvider does not block when no search has
    /// run yet.
    /// </summary>
    ManualResetEvent mFinishedEvent = new ManualResetEvent(true);
    bool mIsRunning;

    const int WAIT_TIMEOUT = 500;

    List<SearchResult> mSearchResults = new List<SearchResult>();
    object mLock = new object();

    /// <summary>
    /// Indicates if the user has canceled the operation.
    /// </summary>
    bool mIsCancelled;

    string mSearchPattern;
    ISearchProvider mProvider;
  }
}
