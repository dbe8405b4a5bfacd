// Stand-in: a remote reached by its URL alone, as a patched LibGit2Sharp had it: lists the refs
// it advertises, downloads a pack of what the caller lacks, and uploads exported objects. The
// published LibGit2Sharp does the network work (ListRemoteReferences, Fetch, Push). It can't send
// "have" lines of its own, so Download fetches the refs into a throwaway repository and packs
// only the commits that the Lookup handler doesn't know (with their trees and blobs, less those
// of the known commits they rest on); Upload fetches the remote heads first, so that the
// package's push finds the parents of the exported commits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using LibGit2Sharp.Handlers;
using PlasticClientCore;

namespace LibGit2Sharp
{
    public class RemoteConnection
    {
        public class TransferStats
        {
            public long TotalObjectCount;
            public long ReceivedObjectCount;
        }

        public NetworkCredential Credentials { get; set; }

        public event PlasticClientCore.ProgressHandler Progress;
        public event Func<object, List<ObjectId>> RequestCommits;
        public event Func<object, ObjectId, bool> Lookup;

        public TransferStats Stats { get; private set; }
        public long TotalBytes { get; private set; }
        public long Bytes { get; private set; }
        public Dictionary<string, string> UpdateErrors { get; private set; }

        public RemoteConnection(string url, params string[] refSpecs)
        {
            mUrl = url;
            mRefSpecs = refSpecs;
            Stats = new TransferStats();
            UpdateErrors = new Dictionary<string, string>();
        }

        /// <summary>
        /// The direction is not used: the refs are always listed as for a fetch. In libgit2,
        /// git_remote_connect uses the direction to choose between the fetch and push services.
        /// </summary>
        public void Connect(RemoteDirection direction)
        {
            try
            {
                mRefs = new List<PktRef>();

                foreach (Reference reference in
                    Repository.ListRemoteReferences(mUrl, GetCredentialsHandler()))
                {
                    if (!(reference is DirectReference))
                        continue;

                    mRefs.Add(new PktRef(
                        reference.CanonicalName, new ObjectId(reference.TargetIdentifier)));
                }
            }
            catch (LibGit2SharpException ex)
            {
                if (IsAuthenticationError(ex))
                    throw new InvalidCredentialsException(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// ListRemoteReferences opens and closes its own connection, so nothing is left open and
        /// this only drops the listed refs. In libgit2, git_remote_disconnect closes a live
        /// connection.
        /// </summary>
        public void Disconnect()
        {
            mRefs = null;
        }

        public IEnumerable<PktRef> Refs
        {
            get { return mRefs; }
        }

        public IEnumerable<string> MatchingRefs
        {
            get { return mRefs.Select(r => r.Name).Where(MatchesRefSpecs).Distinct(); }
        }

        public bool NeedsPack
        {
            get { return GetWantedRefs().Count > 0; }
        }

        /// <summary>
        /// Writes pack-*.pack and pack-*.idx into the folder.
        /// </summary>
        public void Download(string folder)
        {
            string fetchPath = Path.Combine(folder, "fetch");
            Repository.Init(fetchPath, true);

            try
            {
                using (Repository repository = new Repository(fetchPath))
                {
                    FetchOptions options = new FetchOptions();
                    options.CredentialsProvider = GetCredentialsHandler();
                    options.TagFetchMode = TagFetchMode.None;
                    options.OnProgress = OnProgress;
                    options.OnTransferProgress = OnTransferProgress;

                    repository.Network.Remotes.Add(REMOTE_NAME, mUrl);
                    Commands.Fetch(repository, REMOTE_NAME,
                        mRefSpecs.Select(r => "+" + r + ":" + r), options, null);

                    List<ObjectId> objects = GetObjectsToPack(repository);

                    repository.ObjectDatabase.Pack(
                        new PackBuilderOptions(folder),
                        builder => objects.ForEach(id => builder.Add(id)));
                }
            }
            finally
            {
                PackDatabase.DeleteFolder(fetchPath);
            }
        }

        public void Upload(ExportPackBuilder packBuilder, List<RemoteRefUpdate> updates)
        {
            Repository repository = packBuilder.Repository;
            UpdateErrors = new Dictionary<string, string>();

            Remote remote = repository.Network.Remotes[REMOTE_NAME] ??
                repository.Network.Remotes.Add(REMOTE_NAME, mUrl);

            FetchOptions fetchOptions = new FetchOptions();
            fetchOptions.CredentialsProvider = GetCredentialsHandler();
            Commands.Fetch(repository, REMOTE_NAME,
                new string[] { "+refs/heads/*:refs/remotes/" + REMOTE_NAME + "/*" },
                fetchOptions, null);

            foreach (RemoteRefUpdate update in updates)
                repository.Refs.Add(update.Refname, update.Id, true);

            PushOptions options = new PushOptions();
            options.CredentialsProvider = GetCredentialsHandler();
            options.OnPushStatusError = error => UpdateErrors[error.Reference] = error.Message;
            options.OnPackBuilderProgress = (stage, current, total) =>
            {
                packBuilder.Written = current;
                return true;
            };
            options.OnPushTransferProgress = (current, total, bytes) =>
            {
                Bytes = bytes;
                TotalBytes = current == 0 ? bytes : bytes * total / current;
                return true;
            };

            repository.Network.Push(
                remote, updates.Select(u => u.Refname + ":" + u.Refname), options);
        }

        List<PktRef> GetWantedRefs()
        {
            return mRefs.Where(r => MatchesRefSpecs(r.Name) && !IsKnown(r.Id)).ToList();
        }

        /// <summary>
        /// The unknown commits reachable from the wanted refs, newest first, then the annotated
        /// tags and the trees and blobs of those commits that the known commits don't hold.
        /// </summary>
        List<ObjectId> GetObjectsToPack(Repository repository)
        {
            List<ObjectId> result = new List<ObjectId>();
            HashSet<ObjectId> added = new HashSet<ObjectId>();
            HashSet<ObjectId> knownTreeObjects = new HashSet<ObjectId>();
            List<Commit> commits = new List<Commit>();
            Stack<GitObject> pending = new Stack<GitObject>();

            foreach (PktRef reference in GetWantedRefs())
                pending.Push(repository.Lookup(reference.Id));

            while (pending.Count > 0)
            {
                GitObject obj = pending.Pop();

                if (obj == null || !added.Add(obj.Id))
                    continue;

                TagAnnotation tag = obj as TagAnnotation;
                if (tag != null)
                {
                    result.Add(tag.Id);
                    pending.Push(tag.Target);
                    continue;
                }

                Commit commit = obj as Commit;
                if (commit == null)
                    continue;

                result.Add(commit.Id);
                commits.Add(commit);

                foreach (Commit parent in commit.Parents)
                {
                    if (IsKnown(parent.Id))
                    {
                        CollectTree(parent.Tree, knownTreeObjects);
                        continue;
                    }

                    pending.Push(parent);
                }
            }

            foreach (Commit commit in commits)
                AddTree(commit.Tree, knownTreeObjects, added, result);

            return result;
        }

        static void CollectTree(Tree tree, HashSet<ObjectId> ids)
        {
            if (!ids.Add(tree.Id))
                return;

            foreach (TreeEntry entry in tree)
            {
                if (entry.TargetType == TreeEntryTargetType.Tree)
                {
                    CollectTree((Tree)entry.Target, ids);
                    continue;
                }

                if (entry.TargetType == TreeEntryTargetType.Blob)
                    ids.Add(entry.Target.Id);
            }
        }

        static void AddTree(
            Tree tree, HashSet<ObjectId> known, HashSet<ObjectId> added, List<ObjectId> result)
        {
            if (known.Contains(tree.Id) || !added.Add(tree.Id))
                return;

            result.Add(tree.Id);

            foreach (TreeEntry entry in tree)
            {
                if (entry.TargetType == TreeEntryTargetType.Tree)
                {
                    AddTree((Tree)entry.Target, known, added, result);
                    continue;
                }

                if (entry.TargetType != TreeEntryTargetType.Blob)
                    continue;

                if (known.Contains(entry.Target.Id) || !added.Add(entry.Target.Id))
                    continue;

                result.Add(entry.Target.Id);
            }
        }

        bool IsKnown(ObjectId id)
        {
            return Lookup != null && Lookup(this, id);
        }

        bool MatchesRefSpecs(string name)
        {
            foreach (string refSpec in mRefSpecs)
            {
                if (refSpec.EndsWith("*") &&
                    name.StartsWith(refSpec.Substring(0, refSpec.Length - 1), StringComparison.Ordinal))
                    return true;

                if (name == refSpec)
                    return true;
            }

            return false;
        }

        bool OnProgress(string serverProgressOutput)
        {
            if (Progress != null)
            {
                Progress(this, new ProgressEventArgs(
                    Channel.SideBand, Encoding.ASCII.GetBytes(serverProgressOutput)));
            }

            return true;
        }

        bool OnTransferProgress(TransferProgress progress)
        {
            Stats.TotalObjectCount = progress.TotalObjects;
            Stats.ReceivedObjectCount = progress.ReceivedObjects;
            return true;
        }

        CredentialsHandler GetCredentialsHandler()
        {
            if (Credentials == null || string.IsNullOrEmpty(Credentials.UserName))
                return null;

            return (url, user, types) => new UsernamePasswordCredentials()
            {
                Username = Credentials.UserName,
                Password = Credentials.Password
            };
        }

        static bool IsAuthenticationError(LibGit2SharpException ex)
        {
            string message = ex.Message.ToLowerInvariant();
            return message.Contains("authentication") || message.Contains("credentials") ||
                message.Contains("401") || message.Contains("403");
        }

        readonly string mUrl;
        readonly string[] mRefSpecs;
        List<PktRef> mRefs;

        const string REMOTE_NAME = "sync";
    }
}
