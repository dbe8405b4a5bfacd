using System.Collections.Generic;
using System.Linq;

using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Foreign.P4
{
    /// <summary>
    /// Allows to interact wth a existing perforce
    /// server : execute commands about a existing perforce depot
    /// </summary>
    public class P4Provider
    {
        internal const string ALL = "/...";

        /// <summary>
        /// Prefix joined to relative paths such as ALL; it is not separated with a slash here.
        /// </summary>
        public string DepotBasePath
        {
            get { return mDepotBasePath; }
        }

        public P4Params P4Params
        {
            get { return mP4Params; }
        }

        /// <summary>
        /// Create a new P4Provider object
        /// </summary>
        /// <param name="serverUri">Perforce server uri</param>
        /// <param name="depotBasePath">Perforce depot base path</param>
        /// <param name="user">Perforce user</param>
        /// <param name="password">Perforce password</param>
        /// <param name="bContinueOnP4Error">When set to true errors will be ignored</param>
        /// <param name="threads">Number threads per changelist submission</param>
        public P4Provider(
            string serverUri,
            string depotBasePath,
            string user,
            string password,
            bool bContinueOnP4Error,
            int threads)
        {
            mServerUri = serverUri;
            mDepotBasePath = depotBasePath;
            mUser = user;
            mPassword = password;
            mbContinueOnP4Error = bContinueOnP4Error;
            // Shared by every call from this provider; the empty first argument is passed the same
            // way in DeleteWorkspace.
            mP4Params = new P4Params(
                string.Empty,
                serverUri,
                user,
                password);
            mThreads = threads;
        }

        /// <summary>
        /// Retrieves the id of the last changelist modifying the specified
        /// path
        /// </summary>
        /// <param name="rootPath">Path for which retrieve the last changelist id</param>
        /// <returns>Last changelist id modifying the path</returns>
        public int GetLastChangelistIdForPath(string rootPath)
        {
            // Logs in first because this is used to start reading the depot.
            P4CommandLine.Login(mP4Params);
            return P4CommandLine.GetLastChangelistId(rootPath, mP4Params);
        }

        public int GetParentChangelistIdOnBranch(string branchPath, int changelistId)
        {
            return P4CommandLine.GetParentChangelistIdOnBranch(
                branchPath, changelistId, mP4Params);
        }

        public int GetBranchCreationBaseChangelistId(string branchPath, int branchCreationChangelistId)
        {
            return P4CommandLine.GetBranchCreationBaseChangelistId(
                branchPath, branchCreationChangelistId, mP4Params);
        }

        public List<P4Changelist> GetChangelists(string depotPath, int startChangelistId, int endChangelistId)
        {
            return P4CommandLine.GetChangeLists(depotPath, startChangelistId, endChangelistId, mP4Params);
        }

        /// <summary>
        /// Provides the metadata concerning the perforce depot changes in the changelist,
        /// resolved against the specified main branch path
        /// </summary>
        /// <param name="changelistId">Changelist id to retrieve</param>
        /// <param name="mainBranchPath">The main branch depot path</param>
        /// <returns>P4 depot changelist changes</returns>
        public List<P4FileMetaData> GetChangelistFileMetaDataForCustomFirst(
            int changelistId,
            string mainBranchPath)
        {
            return P4CommandLine.GetChangelistFileMetaDataForCustomFirst(
                mainBranchPath, changelistId, mP4Params);
        }

        /// <summary>
        /// Provides the metadata concerning the perforce depot changes in the changelist
        /// </summary>
        /// <param name="changelistId">Changelist id to retrieve</param>
        /// <returns>P4 depot changelist changes</returns>
        public List<P4FileMetaData> GetChangelistFileMetaData(int changelistId)
        {
            // Covers the whole tree under the depot base path, for example a base of //depot/main
            // gives //depot/main/....
            return P4CommandLine.GetChangelistFileMetaData(
                GetDepotFullPath(ALL),
                changelistId, mP4Params);
        }

        /// <summary>
        /// Provides the perforce depot last changelist id
        /// Uses depot base path to find the last changelist id in the target depot
        /// </summary>
        /// <returns>Changelist id</returns>
        public int GetLastChangelistId()
        {
            return GetLastChangelistIdForPath(GetDepotFullPath(ALL));
        }

        /// <summary>
        /// Provides an ordered list of perforce changes in the perforce depot
        /// </summary>
        /// <param name="start">Start index</param>
        /// <param name="end">Top/end index</param>
        /// <returns>Perforce changelists list</returns>
        internal List<int> GetChangeLists(int start, int end)
        {
            return P4CommandLine.GetChangeListsIds(mDepotBasePath, start, end, mP4Params);
        }

        /// <summary>
        /// Provides the changelist info identified by its changelist id
        /// </summary>
        /// <param name="changelistId">Changelist id for which to retrieve the information</param>
        /// <returns>Perforce changelist info</returns>
        internal LegacyP4Changelist GetFullChangelistInfo(int changelistId)
        {
            return P4CommandLine.GetFullChangelistInfo(mDepotBasePath, changelistId, mP4Params);
        }

        /// <summary>
        /// Provides a list containing the specified numberEntries file revision-specific history.
        /// </summary>
        /// <param name="revSpec">The revision specification for which to retrieve the history</param>
        /// <param name="numEntries">The number of revisions to retrieve</param>
        /// <returns>A list with the specified numEntries file revision-specific history</returns>
        public List<P4FileHistory> GetFileHistory(P4RevisionSpec revSpec, int numEntries)
        {
            return P4CommandLine.GetFilesHistory(
                new List<P4RevisionSpec>() { revSpec }, numEntries, mP4Params);
        }

        /// <summary>
        /// Provides a list containing the specified numberEntries file revision-specific history.
        /// By allowing a list of revSpec, we avoid the number of round trips to retrieve the file history
        /// </summary>
        /// <param name="revSpecs">The revision specifications for which to retrieve the history</param>
        /// <param name="numEntries">The number of revisions to retrieve</param>
        /// <returns>A list with the specified numEntries file revision-specific historys</returns>
        public List<P4FileHistory> GetFilesHistory(
            List<P4RevisionSpec> revSpecs, int numEntries)
        {
            return P4CommandLine.GetFilesHistory(revSpecs, numEntries, mP4Params);
        }

        /// <summary>
        /// Downloads a perforce file version (identified by its changelist id) to a specific
        /// output location
        /// </summary>
        /// <param name="path">The path to the file</param>
        /// <param name="changelistId">The changelist id to retrieve</param>
        /// <param name="outputFile">The file target output on disk</param>
        internal bool GetFile(string path, int changelistId, string outputFile)
        {
            return P4CommandLine.DownloadFile(
                mDepotBasePath + path,
                changelistId, outputFile, mP4Params);
        }

        /// <summary>
        /// Provides a depot specific path by resolving the depot base path and the provided path
        /// </summary>
        /// <param name="path">The path to resolve</param>
        /// <returns>depot specific path combining depot base path and provided path</returns>
        internal string GetDepotFullPath(string path)
        {
            // A null or empty path widens the request to the whole depot base path.
            if (string.IsNullOrEmpty(path))
                path = ALL;
            return mDepotBasePath + path;
        }

        /// <summary>
        /// Checks whether the configured user runs as an admin or super user
        /// </summary>
        /// <returns>Boolean whether it runs as superuser or not</returns>
        internal bool IsAdminOrSuperUser()
        {
            return P4CommandLine.IsAdminOrSuperUser(mDepotBasePath, mP4Params);
        }

        /// <summary>
        /// Creates a new perforce workspace using the specific client name and client root
        /// </summary>
        /// <param name="clientName">The perforce workspace client name</param>
        /// <param name="clientRoot">The perforce client root</param>
        /// <param name="streamSpec">The matching stream spec</param>
        /// <returns>Perforce workspace object built from the created workspace</returns>
        internal Codice.Foreign.P4.Tasks.CommandLine.P4Workspace CreateWorkspace(string clientName, string clientRoot, string streamSpec)
        {
            Codice.Foreign.P4.Tasks.CommandLine.P4Workspace workspace = P4CommandLine.CreateWorkspace(
                clientName,
                clientRoot,
                mDepotBasePath,
                streamSpec,
                mUser,
                mP4Params);

            // A null result keeps any workspace already tracked, so later operations still use it.
            if (workspace != null)
                mP4Workspace = workspace;

            return workspace;
        }

        /// <summary>
        /// Returns the stream spec that underlies the mount
        /// </summary>
        internal string GetUnderlyingStreamSpec(bool bIsCaseInsensitive)
        {
            return P4CommandLine.GetUnderlyingStreamSpec(
                GetDepotFullPath(ALL), mP4Params, bIsCaseInsensitive);
        }

        /// <summary>
        /// Delete a specific perforce client workspace
        /// using it's client name and client root
        /// </summary>
        /// <param name="p4Workspace">The workspace to delete</param>
        internal void DeleteWorkspace(Codice.Foreign.P4.Tasks.CommandLine.P4Workspace p4Workspace)
        {
            // Rebuilt from the stored server, user and password rather than reusing mP4Params.
            P4Params p4Params = new P4Params(
                string.Empty,
                mServerUri,
                mUser,
                mPassword);

            P4CommandLine.DeleteWorkspace(
                GetDepotFullPath(ALL),
                p4Workspace.Client,
                p4Workspace.Root, p4Params);

            // The tracked workspace is cleared only when it is the same instance that was deleted;
            // deleting another one leaves it in place.
            if (!ReferenceEquals(p4Workspace, mP4Workspace))
                return;

            mP4Workspace = null;
        }

        /// <summary>
        /// Adds to perforce the list of perforce depot files
        /// </summary>
        /// <param name="addOperations">The workspace client relative paths to add</param>
        internal void Add(List<string> addOperations)
        {
            // This and the other workspace operations below need CreateWorkspace to have
            // succeeded, since they read mP4Workspace, which is otherwise null.
            P4CommandLine.Add(addOperations, mP4Workspace.Client, mP4Params, mbContinueOnP4Error);
        }


        /// <summary>
        /// Update the workspace using perforce update command
        /// </summary>
        internal void Update(string wkPath)
        {
            P4CommandLine.UpdatePath(wkPath, mP4Workspace.Client, mP4Params);
        }

        /// <summary>
        /// Checkout using perforce edit command
        /// </summary>
        internal void Checkout(string wkPath)
        {
            P4CommandLine.Edit(wkPath, mP4Workspace.Client, mP4Params);
        }

        /// <summary>
        /// Deletes from perforce, the list of perforce depot files
        /// </summary>
        /// <param name="deleteOperations">The workspace client relative paths to delete</param>
        internal void Delete(
            List<string> deleteOperations)
        {
            // Paths under the workspace root become depot paths; any other path is passed through
            // unchanged.
            List<string> filteredDeleteOperations = deleteOperations
                .Select(item =>
                    ConvertFilePathIntoDepotPath(item, mDepotBasePath, mP4Workspace.Root))
                .ToList();

            // The returned list is not used by this method.
            List<string> ignored;

            P4CommandLine.Delete(
                filteredDeleteOperations,
                mP4Workspace.Client,
                mP4Params,
                out ignored);
        }

        /// <summary>
        /// Deletes a perforce client workspace directory relative path, using perforce command
        /// </summary>
        /// <param name="wkPath">The rel path to delete</param>
        internal void DeleteDirectory(string wkPath)
        {
            string depotPath = ConvertFilePathIntoDepotPath(
                wkPath, mDepotBasePath, mP4Workspace.Root);
            P4CommandLine.DeleteDirectory(depotPath, mP4Workspace.Client, mP4Params);
        }

        /// <summary>
        /// Moves a perforce client workspace file relative path to another one, using
        /// perforce command
        /// </summary>
        /// <param name="srcWkPath">The rel path to move</param>
        /// <param name="dstWkPath">The rel path to move target</param>
        internal void Move(string srcWkPath, string dstWkPath)
        {
            P4CommandLine.Move(srcWkPath, dstWkPath, mP4Workspace.Client, mP4Params);
        }

        /// <summary>
        /// Sets a perforce client workspace directory relative path file type
        /// </summary>
        /// <param name="wkPath">The perforce rel path</param>
        /// <param name="metaData">The metadata holding the perforce rel path type</param>
        internal void SetFileType(
            string wkPath, P4FileMetaData metaData)
        {
            string depotPath = ConvertFilePathIntoDepotPath(
                wkPath, mDepotBasePath, mP4Workspace.Root);
            P4CommandLine.SetFileType(
                depotPath, metaData.ToString(), mP4Workspace.Client, mP4Params);
        }

        /// <summary>
        /// Submits to perforce all pending changes in perforce client
        /// </summary>
        /// <param name="currentHead">The previous created commit changeset/changelist id
        /// when none created on current run</param>
        /// <param name="comment">The changelist description</param>
        /// <param name="author">The author/user name to set inside changeset/changelist</param>
        /// <returns>The created changeset/changelist id</returns>
        internal int Submit(
            int currentHead,
            string comment,
            string author,
            System.DateTime foreignTimestamp,
            bool bBypassMetadataToComment)
        {
            // Logging in first makes sure the session is valid before pending changes are
            // inspected.
            P4Params p4Params = mP4Params;

            P4CommandLine.Login(p4Params);
            // handle empty submits (user update, unshelve, remove a label...)
            bool bEmptySubmit = P4CommandLine.IsEmptySubmit(
                mP4Workspace.Client, p4Params);

            // When nothing is pending, no changelist is made and the previous head is returned, so
            // callers keep a valid id.
            if (bEmptySubmit)
                return currentHead;

            // Get the number of parallel threads to execute
            // If the configured value is zero or positive we use it as is
            // If it is negative we use the one returned by GetMaxParallelThreads
            int maxParallelThreads = mThreads >= 0
                ? mThreads : P4CommandLine.GetMaxParallelThreads(p4Params);

            int submitCLQ = P4CommandLine.Submit(
                comment, mP4Workspace.Client, maxParallelThreads, p4Params);

            // When bypass is set, author and timestamp are not applied and the changelist keeps
            // the submitting user and server time.
            if (bBypassMetadataToComment) return submitCLQ;

            // Runs after submit because it needs the new changelist id.
            P4CommandLine.UpdateChangelist(
                submitCLQ, author, foreignTimestamp, mP4Workspace.Client, p4Params);
            return submitCLQ;
        }

        /// <summary>
        /// Retrieves the matching perforce depot file meta data for the specific path
        /// </summary>
        /// <param name="path">The path to search</param>
        /// <param name="changelistId">The changelist id to get the meta data for</param>
        internal P4FileMetaData GetFileMetaData(string path, int changelistId)
        {
            return P4CommandLine.GetFileMetaData(path, changelistId, mP4Params);
        }

        /// <summary>
        /// Converts from a platform specific file path into perforce depot path.
        /// </summary>
        /// <param name="path">The platform specific path</param>
        /// <param name="depotBasePath">The perforce depot base path in use for current
        /// conversion</param>
        /// <param name="p4ClientPath">The perforce client root in use for the current
        /// conversion</param>
        /// <returns>The perforce depot path</returns>
        private static string ConvertFilePathIntoDepotPath(
            string path, string depotBasePath, string p4ClientPath)
        {
            string result = path;

            // Matching is ordinal by default and case-sensitive, so a root with different casing
            // leaves the path unconverted.
            if (!path.StartsWith(p4ClientPath))
                return result;

            // For example root C:\ws, base //depot/main and path C:\ws\a\b.txt give
            // //depot/main/a/b.txt; backslashes become slashes only after the prefix is swapped.
            result = depotBasePath + path.Substring(p4ClientPath.Length);
            return result.Replace("\\", "/");
        }

        string mServerUri;
        string mDepotBasePath;
        string mUser;
        string mPassword;
        bool mbContinueOnP4Error;

        readonly P4Params mP4Params;

        // The number of threads to use during parallel file submission
        int mThreads;

        /// <summary>
        /// Null until CreateWorkspace succeeds, and reset to null when that same workspace is
        /// deleted.
        /// </summary>
        Codice.Foreign.P4.Tasks.CommandLine.P4Workspace mP4Workspace = null;
    }
}
