using System;
using System.Collections.Generic;
using System.Net;

using LibGit2Sharp;
using Remote = LibGit2Sharp.RemoteConnection;

namespace Codice.Foreign
{
    internal class RefsRetriever
    {
        internal Remote GitRemote { get { return mRemote; } }

        internal RefsRetriever(
            string serverUri, string user, string pwd)
        {
            string[] refSpec = { HEADS_REFS, TAGS_REFS };

            mRemote = new Remote(serverUri, refSpec);

            mServerUri = serverUri;

            // Without a user name no credentials are attached.
            if (string.IsNullOrEmpty(user)) return;
            mRemote.Credentials = new NetworkCredential(user, pwd);
        }

        /// <summary>
        /// Returns early once connected; failures are rethrown as
        /// ForeignSCMInvalidCredentialsException or as a localizable connect error built by
        /// CheckMonoTlsError.
        /// </summary>
        internal void ConnectRemote()
        {
            if (mbIsConnected) return;

            try
            {
                mRemote.Connect(RemoteDirection.Fetch);
                mbIsConnected = true;
            }
            catch (InvalidCredentialsException)
            {
                throw new ForeignSCMInvalidCredentialsException();
            }
            catch (Exception ex)
            {
                throw new ForeignSCMLocalizableException("BisyncConnectException",
                    CheckMonoTlsError.GetMessageFromException(ex, mServerUri));
            }
        }

        internal void DisconnectRemote()
        {
            if (!mbIsConnected) return;
            mRemote.Disconnect();
            mbIsConnected = false;
        }

        internal List<PktRef> GetTags()
        {
            return FilterReferences(GitConstants.GIT_REFS_TAGS);
        }

        internal List<PktRef> GetHeads()
        {
            return FilterReferences(GitConstants.GIT_REFS_HEADS);
        }

        List<PktRef> FilterReferences(string filter)
        {
            List<PktRef> filteredRefs = new List<PktRef>();

            foreach (PktRef gitReference in GetReferences())
            {
                if (!gitReference.Name.StartsWith(filter)) continue;
                filteredRefs.Add(gitReference);
            }
            return filteredRefs;
        }

        /// <summary>
        /// The first call connects and fetches the refs; later calls reuse that list, even after
        /// DisconnectRemote.
        /// </summary>
        List<PktRef> GetReferences()
        {
            if (mReferences == null)
                mReferences = GetMatchedReferences();

            return mReferences;
        }

        List<PktRef> GetMatchedReferences()
        {
            ConnectRemote();

            // Names from MatchingRefs go into a dictionary used as a set, and advertised refs are
            // kept only if their name is in it.
            Dictionary<string, object> refsCache = GetRefsCache();

            List<PktRef> references = new List<PktRef>();
            foreach (PktRef refinfo in mRemote.Refs)
            {
                if (!refsCache.ContainsKey(refinfo.Name)) continue;
                references.Add(refinfo);
            }
            return references;
        }

        Dictionary<string, object> GetRefsCache()
        {
            Dictionary<string, object> refsCache = new Dictionary<string, object>();

            foreach (string refspec in mRemote.MatchingRefs)
            {
                refsCache[refspec] = null;
            }

            return refsCache;
        }

        internal const string HEADS_REFS = "refs/heads/*";
        const string TAGS_REFS = "refs/tags/*";

        Remote mRemote;
        List<PktRef> mReferences;
        readonly string mServerUri;
        bool mbIsConnected = false;
    }
}
