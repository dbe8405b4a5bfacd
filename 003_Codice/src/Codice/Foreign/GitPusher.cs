using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using LibGit2Sharp;

using PlasticClientCore;

using Codice.Foreign.Git.Lfs;
using Remote = LibGit2Sharp.RemoteConnection;
using PushUpdate = LibGit2Sharp.RemoteRefUpdate;

namespace Codice.Foreign {
    public class GitPusher {
        /// <summary>
        /// Written and ObjectCount read the live counters of the exporter's PackBuilder.
        /// </summary>
        public long Written {
            get { return mCommitExporter.PackBuilder.Written; }
        }

        public long ObjectCount {
            get { return mCommitExporter.PackBuilder.ObjectCount; }
        }

        public CommitExporter CommitExporter {
            get {
                return mCommitExporter;
            }
        }

        public GitLfs GitLfs {
            get {
                return mGitLfs;
            }
        }

        /// <summary>
        /// Credentials are always attached to the remote. LFS is enabled only when requested and
        /// when GitLfs.IsValidUrlForGitLfs accepts the URL.
        /// </summary>
        public GitPusher(
            string uri,
            string user,
            string pwd,
            StatusContainer statusContainer,
            bool bUseGitLfs) {
            mRemote = CreateRemote(uri, user, pwd);
            mServerUri = uri;
            if (bUseGitLfs && GitLfs.IsValidUrlForGitLfs(uri))
                mGitLfs = new GitLfs(uri, user, pwd, GitLfs.CommandType.Push);
            mRepository = CreateTmpRepository();
            mCommitExporter = new CommitExporter(mRepository, mGitLfs);
            mStatusContainer = statusContainer;
        }

        /// <summary>
        /// Connection failures are rethrown as sync exceptions: bad credentials become
        /// ForeignSCMInvalidCredentialsException, and anything else becomes a localizable connect
        /// error whose message CheckMonoTlsError builds from the exception and the server URI.
        /// </summary>
        internal void Initialize() {
            try {
                mRemote.Connect(RemoteDirection.Push);
                mbIsRemoteConnected = true;
            }
            catch (InvalidCredentialsException) {
                throw new ForeignSCMInvalidCredentialsException();
            }
            catch (Exception ex) {
                throw new ForeignSCMLocalizableException("BisyncConnectException",
                    CheckMonoTlsError.GetMessageFromException(ex, mServerUri));
            }
        }

        /// <summary>
        /// Returns the remote's UpdateErrors dictionary, read right after the upload call returns
        /// and before the phases are marked complete.
        /// </summary>
        public Dictionary<string, string> Upload(List<ReferenceToPush> updateRefs) {
            SyncPhase createPhase = new SyncPhase(
                PhaseIdentifier.Packaging,
                new CreatePackageProgress(mCommitExporter.PackBuilder),
                false);

            mStatusContainer.Push(createPhase);
            mStatusContainer.SetUploadProgress(new UploadPackageProgress(mRemote));

            mRemote.Upload(mCommitExporter.PackBuilder, BuildPushUpdates(updateRefs));

            Dictionary<string, string> result = mRemote.UpdateErrors;
            createPhase.SetAsCompleted();

            // Hack for packages without visible progress on client because of
            // the async internal upload (mono version)
            SyncPhase uploadPhase = mStatusContainer.GetPhaseFromIdentifier(PhaseIdentifier.Uploading);
            if (uploadPhase != null) uploadPhase.SetAsCompleted();
            return result;
        }

        /// <summary>
        /// A second call does nothing more, because the connected flag is cleared and mRepository
        /// is set to null.
        /// </summary>
        public void Dispose() {
            if (mbIsRemoteConnected) {
                mRemote.Disconnect();
                mbIsRemoteConnected = false;
            }

            if (mRepository == null) return;

            TmpFolder.DeleteFolder(mRepository.Info.WorkingDirectory);
            mRepository.Dispose();
            mRepository = null;
        }

        Remote CreateRemote(string url, string user, string pwd) {
            Remote remote = new Remote(url, GitConstants.GIT_REFS_HEADS + "*");
            remote.Credentials = new NetworkCredential(user, pwd);
            return remote;
        }

        /// <summary>
        /// A GUID folder name gives each pusher its own repository; false asks Repository.Init for
        /// a non-bare repository.
        /// </summary>
        Repository CreateTmpRepository() {
            string tmpFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpFolder);
            return Repository.Init(tmpFolder, false, new RepositoryOptions());
        }

        /// <summary>
        /// Maps each ReferenceToPush to one update, in order, with the same ref name and CommitSha
        /// parsed as the target ObjectId.
        /// </summary>
        List<PushUpdate> BuildPushUpdates(List<ReferenceToPush> updateRefs) {
            List<PushUpdate> updates = new List<PushUpdate>(updateRefs.Count);

            foreach (ReferenceToPush refToPush in updateRefs) {
                PushUpdate update = new PushUpdate();
                update.Refname = refToPush.RefName;
                update.Id = new ObjectId(refToPush.CommitSha);
                updates.Add(update);
            }
            return updates;
        }

        readonly CommitExporter mCommitExporter;
        readonly Remote mRemote;
        bool mbIsRemoteConnected = false;

        Repository mRepository;

        readonly StatusContainer mStatusContainer;
        readonly GitLfs mGitLfs;
        readonly string mServerUri;
    }
}
