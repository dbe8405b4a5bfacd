/*
 * Moves Git LFS objects between local files and an LFS server through the LFS batch protocol,
 * using HttpWebRequest. An instance is built from a repository URL and resolves the batch endpoint
 * and an Authorization value. That value comes from user and password, or, for git@ SSH URLs, from
 * running ssh git-lfs-authenticate. DownloadBlobs and UploadBlobs send requests in batches of 100
 * and collect the returned objects. They then pair each object with a local path by oid and
 * transfer it with up to five retries. The endpoint, token and SSH expiry are instance state that
 * batch calls and the verify step may refresh, so one instance carries its credentials across all
 * its calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils.Buffers;
using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    public class GitLfs
    {
        /// <summary>
        /// Chooses the operation passed to git-lfs-authenticate: Push asks for upload rights, Pull
        /// for download.
        /// </summary>
        public enum CommandType
        {
            Pull,
            Push
        }

        public static bool IsValidUrlForGitLfs(string repoUrl)
        {
            return IsGitOrHttpUri(repoUrl) || (IsSshUri(repoUrl) && IsValidUrlToRefreshSshCredentials(repoUrl));
        }

        public static string GetGitLfsUrl(string repoUrl)
        {
            repoUrl = repoUrl.EndsWith(".git") ? repoUrl.Substring(0, repoUrl.Length - 4) : repoUrl;

            if (IsSshUri(repoUrl))
            {
                // Everything after git@ is kept, with each colon turned into a slash, so host and
                // path join into one https URL.
                return "https://" + repoUrl.Substring(sshUrlPrefix.Length, repoUrl.Length - sshUrlPrefix.Length).Replace(':','/') + ".git/info/lfs" + gitHubLfsBatchEndpoint;
            }

            if (IsGitOrHttpUri(repoUrl))
            {
                var uri = new Uri(repoUrl);
                // Only the host and local path are used, so the result always uses https and
                // carries no port, user info, query or fragment from the input.
                return "https://" + uri.Host + uri.LocalPath + ".git/info/lfs" + gitHubLfsBatchEndpoint;
            }

            mLog.WarnFormat("The url '{0}' cannot be used for GitHub LFS", repoUrl);

            return null;
        }

        /// <summary>
        /// Moment after which the SSH-issued token is replaced; it stays at MinValue for non-SSH
        /// repositories, where every check first requires an SSH URL and so never reads it.
        /// </summary>
        DateTime mGitAuthenticationExpiresForSsh = DateTime.MinValue;

        /// <summary>
        /// SSH URLs get endpoint and token at once from the remote, so construction starts an ssh
        /// process and throws if its output is not usable JSON. Other URLs get a Basic header from
        /// the UTF-8 bytes of user:password, where a null user or password formats as empty text.
        /// </summary>
        public GitLfs(string repoUrl, string user, string password, CommandType commandType)
        {
            mRepoUrl = repoUrl;
            mCommandType = commandType;

            if (IsSshUri(repoUrl))
            {
                RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken, out mGitAuthenticationExpiresForSsh);
            } else
            {
                mGitAuthenticationToken = "Basic " + Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(string.Format("{0}:{1}", user, password)));

                mGitLfsUrl = GetGitLfsUrl(repoUrl);
            }
        }

        /// <summary>
        /// Applies a URL read from a .lfsconfig file, but only for repositories reached over git,
        /// http or https and only when the URL begins with http; in every other case the endpoint
        /// reverts to the one derived from the repository URL. For SSH repositories this replaces
        /// the endpoint given by git-lfs-authenticate until the next credential refresh.
        /// </summary>
        public void UpdateGitLfsConfigUrl(string gitLfsConfigUrl)
        {
            if (!IsGitOrHttpUri(mRepoUrl))
            {
                mLog.WarnFormat(".lfsconfig url is not supported using repo ssh protocol (repo={0}).", mRepoUrl);
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }

            if (string.IsNullOrEmpty(gitLfsConfigUrl))
            {
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }

            if (!gitLfsConfigUrl.StartsWith("http"))
            {
                mLog.WarnFormat(".lfsconfig url is only supported with http or https protocols (url={0}).", gitLfsConfigUrl);
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }

            mGitLfsUrl = gitLfsConfigUrl + gitHubLfsBatchEndpoint;
        }

        /// <summary>
        /// Logs the expected git@server:user/repository form each time the prefix is missing,
        /// including calls made only to tell URL kinds apart.
        /// </summary>
        static bool IsSshUri(string repoUrl)
        {
            if (repoUrl.StartsWith(sshUrlPrefix))
                return true;

            mLog.ErrorFormat("SSH URL's must start with {0} something like the following: {1}. More information here: https://docs.vcs.example/gitsync/gitsync-guide#SSHprotocolsupport", sshUrlPrefix, expectedSshFormat);
            return false;
        }

        static bool IsGitOrHttpUri(string repoUrl)
        {
            return repoUrl.StartsWith("git://") || repoUrl.StartsWith("http://") || repoUrl.StartsWith("https://");
        }

        /// <summary>
        /// Splitting on every colon must give exactly two parts; git@host:team/repo passes, while
        /// git@host:22:repo gives three and fails.
        /// </summary>
        static bool IsValidUrlToRefreshSshCredentials(string repoUrl)
        {
            char separator = ':';
            var splitted = repoUrl.Split(separator);
            if (splitted.Length == 2)
                return true;

            mLog.ErrorFormat("SSH URL's must have '{0}' as separator, something like the following: {1}. More information here: https://docs.vcs.example/gitsync/gitsync-guide#SSHprotocolsupport", separator, expectedSshFormat);
            return false;
        }

        /// <summary>
        /// Sends the requests in chunks of BULK_MAX_SIZE; with 250 requests the chunks hold 100,
        /// 100 and 50, taken at skip 0, 100 and 200. Every batch is resolved before any file is
        /// written, so a failing batch leaves all files untouched.
        /// </summary>
        public void DownloadBlobs(List<BlobRequest> requests)
        {
            var responses = new List<BlobResponse>();

            int skip = 0;
            while (skip < requests.Count)
            {
                List<BlobRequest> requestsChunk = requests.Skip( skip).Take(BULK_MAX_SIZE).ToList();
                skip += BULK_MAX_SIZE;

                var body = JsonConvert.SerializeObject(BatchRequest.BuildDownloadBatchRequest(requestsChunk));
                responses.AddRange(ResolveStorageBlobsInBatchWithRetries(body));
            }

            // Responses are paired with paths by oid rather than by their position in the request
            // list.
            var paths = GetResponsePaths(requests, responses);
            DownloadBlobsFromStorage(responses, paths, mGitAuthenticationToken, mGitLfsUrl);
        }

        /// <summary>
        /// Mirrors DownloadBlobs with upload batch requests; every batch is resolved before the
        /// first upload starts.
        /// </summary>
        public void UploadBlobs(List<BlobRequest> requests)
        {
            var responses = new List<BlobResponse>();

            int skip = 0;
            while (skip < requests.Count)
            {
                var requestsChunk = requests.Skip(skip).Take(BULK_MAX_SIZE).ToList();
                skip += BULK_MAX_SIZE;

                var body = JsonConvert.SerializeObject(BatchRequest.BuildUploadBatchRequest(requestsChunk));
                responses.AddRange(ResolveStorageBlobsInBatchWithRetries(body));
            }

            var paths = GetResponsePaths(requests, responses);
            UploadBlobsToStorage(responses, paths);
        }

        /// <summary>
        /// Walks responses and paths by the same index. Objects the server reports as 404 or 410
        /// become placeholder files. Any other reported error stops the run with an exception, and
        /// files already written stay.
        /// </summary>
        static void DownloadBlobsFromStorage(List<BlobResponse> blobUrls, List<string> paths, string gitAuthenticationToken, string gitLfsUrl)
        {
            for (var i = 0; i < blobUrls.Count; i++)
            {
                var blob = blobUrls[i];
                if (blob.Error != null)
                {
                    mLog.ErrorFormat(
                        "LFS Blob {0} cannot be obtained. Error ({1}): {2}",
                        blob.Oid, blob.Error.HttpStatusCode, blob.Error.Message);

                    if (!IsMissingBlob(blob.Error.HttpStatusCode))
                        throw BuildLfsExceptionFromBlobError(blob);

                    WriteMissingLfsBlob(paths[i], blob.Oid, blob.Size);
                    continue;
                }

                // The LFS token is attached only when the download URL shares scheme, host and
                // port with the batch endpoint, so storage on another server receives only the
                // headers listed in the action.
                RunStorageRequestWithRetries(
                    () => DoDownloadBlob(blob.Actions.Download, paths[i], blob.Size,
                        IsSameServer(blob.Actions.Download.Href, gitLfsUrl) ? gitAuthenticationToken : null),
                    "download", blobUrls[i].Actions.Download.Href);
            }
        }

        static bool IsSameServer(string url, string otherUrl)
        {
            Uri uri;
            Uri otherUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                !Uri.TryCreate(otherUrl, UriKind.Absolute, out otherUri))
                return false;

            return Uri.Compare(uri, otherUri, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        static Exception BuildLfsExceptionFromBlobError(BlobResponse blob)
        {
            return new ForeignSCMLocalizableException("BisyncLfsException",
                                                      string.Format("Get GitHub LFS Blob {0} Error: {1}",
                                                                    blob.Oid, blob.Error.Message));
        }

        /// <summary>
        /// Writes a three-line text placeholder naming the oid and size, overwriting any file at
        /// the path, so a missing object still leaves a file behind.
        /// </summary>
        static void WriteMissingLfsBlob(string path, string blobOid, long blobSize)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine("Missing GitHub LFS blob");
                writer.WriteLine("oid sha256: " + blobOid);
                writer.WriteLine("size " + blobSize.ToString());
            }
        }

        static bool IsMissingBlob(int blobErrorStatusCode)
        {
            // The missing blob might be 404 (not found) or 410 (gone)
            return blobErrorStatusCode == 404 || blobErrorStatusCode == 410;
        }

        /// <summary>
        /// Instance method because the verify step may refresh the shared credentials. Unlike
        /// downloads, any per-object error, 404 included, aborts the run.
        /// </summary>
        void UploadBlobsToStorage(List<BlobResponse> blobUrls, List<string> paths)
        {
            for (var i = 0; i < blobUrls.Count; i++)
            {
                if (blobUrls[i].Error != null)
                {
                    mLog.ErrorFormat(
                        "LFS Blob {0} cannot be uploaded. Error ({1}): {2}",
                        blobUrls[i].Oid, blobUrls[i].Error.HttpStatusCode, blobUrls[i].Error.Message);
                    throw BuildLfsExceptionFromBlobError(blobUrls[i]);
                }

                // In the Git LFS batch protocol an object returned without actions needs no
                // transfer, so nothing is sent for it.
                if (blobUrls[i].Actions == null)
                    continue;

                RunStorageRequestWithRetries(
                    () => DoUploadBlob(blobUrls[i].Actions.Upload, blobUrls[i].Size, paths[i]),
                    "upload", blobUrls[i].Actions.Upload.Href);

                // Verification runs only after the upload succeeded and only when the server asked
                // for it, with its own retry budget.
                if (blobUrls[i].Actions.Verify != null)
                    RunStorageRequestWithRetries(
                        () => DoConfirmBlob(blobUrls[i].Actions.Verify, blobUrls[i].Size, blobUrls[i].Oid),
                        "confirm", blobUrls[i].Actions.Verify.Href);
            }
        }

        /// <summary>
        /// Retries a batch call after any failure other than ForeignSCMException. retriesLeft
        /// counts retries made, so there are up to six attempts with pauses of 200, 400, 600, 800
        /// and 1000 ms, about 3 seconds in all. The last failure is wrapped with the batch
        /// endpoint.
        /// </summary>
        BlobResponse[] ResolveStorageBlobsInBatchWithRetries(string body)
        {
            int retriesLeft = 0;

            while (true)
            {
                try
                {
                    return ResolveStorageBlobsInBatch(body);
                }
                catch (Exception e)
                {
                    if (e is ForeignSCMException)
                        throw;

                    if (retriesLeft == MAX_RETRIES)
                        throw BuildLfsExceptionFromGenericException(e, mGitLfsUrl);

                    retriesLeft += 1;
                    Thread.Sleep(retriesLeft * 200);

                    mLog.InfoFormat(
                        "Retrying ResolveStorageBlobsInBatch request ({0}/{1}). Error:{2}{3}{4}",
                        retriesLeft, MAX_RETRIES,
                        e.Message, Environment.NewLine, e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Posts one JSON batch body and returns the objects array from the answer. Expired SSH
        /// credentials are renewed first, which may also change the endpoint. An HTTP error answer
        /// is turned into the server's error message, and a body that does not parse raises a
        /// BisyncLfsException.
        /// </summary>
        BlobResponse[] ResolveStorageBlobsInBatch(string body)
        {
            if (IsSshUri(mRepoUrl) && mGitAuthenticationExpiresForSsh <= DateTime.Now)
            {
                RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken, 
                    out mGitAuthenticationExpiresForSsh);
            }
            var request = (HttpWebRequest)WebRequest.Create(mGitLfsUrl);
            request.UserAgent = USER_AGENT;
            request.Method = "POST";
            request.Timeout = mDefaultTimeoutMilliseconds;
            // Holds the complete header value: either the Basic value built in the constructor or
            // the one returned by git-lfs-authenticate.
            request.Headers[HttpRequestHeader.Authorization] = mGitAuthenticationToken;
            request.Accept = "application/vnd.git-lfs+json; charset=utf-8";
            request.ContentType = "application/vnd.git-lfs+json; charset=utf-8";

            try
            {
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }

                using (HttpWebResponse resp = request.GetResponse() as HttpWebResponse)
                {
                    using (Stream responseStream = resp.GetResponseStream())
                    {
                        string payload = ReadStreamToEnd(responseStream);

                        try
                        {
                            var response = JsonConvert.DeserializeObject<GitHubLfsResponse>(payload);
                            return response.Objects;
                        }
                        catch (Exception e)
                        {
                            throw new ForeignSCMLocalizableException("BisyncLfsException",
                                                                     "Unable to parse JSON response: " + e.Message);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                throw BuildLfsExceptionFromFailedResponsePayload(e);
            }
        }

        /// <summary>
        /// Runs ssh with the two halves of the URL; git@host:team/repo.git gives the arguments
        /// git@host, git-lfs-authenticate, team/repo.git and download. The JSON answer supplies the
        /// endpoint base, the Authorization value and a lifetime in seconds, which becomes an
        /// absolute expiry on the local clock.
        /// </summary>
        static void RequestSshLfsCredentials(string repoUrl, CommandType command, out string gitLfsUrl, out string gitAuthenticationToken, out DateTime gitAuthenticationExpiresForSsh)
        {
            char separator = ':';
            
            var splitted = repoUrl.Split(separator);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "ssh",
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(splitted[0]);
            startInfo.ArgumentList.Add("git-lfs-authenticate");
            startInfo.ArgumentList.Add(splitted[1]);
            startInfo.ArgumentList.Add(command == CommandType.Push ? "upload" : "download");

            Process proc = new Process
            {
                StartInfo = startInfo
            };
            proc.Start();

            // Standard output is read to the end before WaitForExit, so a large output cannot fill
            // the pipe while the process waits to exit.
            string response = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // git lfs accepts the message and also a warning message
            // only need the first one
            int endOfJson = response.LastIndexOf("}");
            // Text after the last closing brace is dropped, so {...} followed by a warning line
            // keeps only {...}. When no brace is found, or it sits at position 0, the whole output
            // is kept and the check below decides.
            string payload = endOfJson > 0 ? response.Substring(0, endOfJson + 1) : response;

            if (payload.Length == 0 || !payload.StartsWith("{"))
            {
                throw new ForeignSCMLocalizableException("BisyncLfsException",
                                                        "Unable to parse JSON response: " + payload);
            }

            try
            {
                var response_deserialize = JsonConvert.DeserializeObject<GitHubSshLfsAuthenticateResponse>(payload);

                gitLfsUrl = response_deserialize.Href + gitHubLfsBatchEndpoint;
                gitAuthenticationToken = response_deserialize.Headers["Authorization"];
                // An ExpiresIn of 0 makes the credentials count as expired at the next batch call,
                // which then runs ssh again.
                gitAuthenticationExpiresForSsh = DateTime.Now.AddSeconds(response_deserialize.ExpiresIn);
            }
            catch (Exception e)
            {
                throw new ForeignSCMLocalizableException("BisyncLfsException",
                                                         "Unable to parse JSON response: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the path list that callers read by index alongside responses. Null responses and
        /// responses whose oid matches no request add nothing, and when two requests share an oid
        /// the first one's path is used. Index i lines up with response i when each response is
        /// non-null and matched.
        /// </summary>
        static List<string> GetResponsePaths(List<BlobRequest> requests, List<BlobResponse> responses)
        {
            var responsePaths = new List<string>();
            foreach (var response in responses)
            {
                if (response == null)
                    continue;

                var request = requests.FirstOrDefault(r => r != null && r.Oid == response.Oid);
                if (request != null)
                    responsePaths.Add(request.Path);
            }

            return responsePaths;
        }

        /// <summary>
        /// Returns the SHA-256 of the stream, from its current position to its end, as 64 lowercase
        /// hex characters, the form LFS oids take.
        /// </summary>
        public static string CalculateSha256Hash(Stream stream)
        {
            var sb = new StringBuilder();

            using (var provider = SHA256.Create())
            {
                var hash = provider.ComputeHash(stream);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Streams one object to its path with a timeout scaled by size. FileMode.Create truncates
        /// an existing file, so a retry after a short read starts over.
        /// </summary>
        private static void DoDownloadBlob(
            ActionResponse download,
            string path,
            long size,
            string gitAuthenticationToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(download.Href);
            request.Method = "GET";
            request.UserAgent = USER_AGENT;
            request.Timeout = GetTimeoutMillisecondsFromSize(size);
            // The credentials go only to the LFS server they belong to, not to a storage host.
            if (gitAuthenticationToken != null)
                request.Headers[HttpRequestHeader.Authorization] = gitAuthenticationToken;
            // Action headers are applied after the token, so an Authorization header listed in the
            // action replaces it.
            CopyHeadersFromResponseToRequest(download, request);

            using (var resp = request.GetResponse() as HttpWebResponse)
            {
                using (var responseStream = resp.GetResponseStream())
                {
                    using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                        WriteToFile(responseStream, fileStream, size);
                }
            }
        }

        /// <summary>
        /// Streams the file into a PUT built from the upload action. The response is only fetched
        /// and disposed; HttpWebRequest raises a WebException for an error status, which sends the
        /// call back to the retry loop.
        /// </summary>
        private static void DoUploadBlob(
            ActionResponse uploadAction,
            long size,
            string path)
        {
            var request = BuildRequestForActionResponse("PUT", uploadAction);
            request.Timeout = GetTimeoutMillisecondsFromSize(size);

            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (Stream requestStream = request.GetRequestStream())
                    ReadFromFile(requestStream, fileStream);
            }

            using (var resp = request.GetResponse() as HttpWebResponse)
            {
            }
        }
        /// <summary>
        /// Posts the verify request. On 401 it tries once more with the LFS token, but only when
        /// the first request carried no Authorization header and the verify URL is on the batch
        /// endpoint's server. Any other failure, or a second failure, goes to the caller's retry
        /// loop.
        /// </summary>
        void DoConfirmBlob(
            ActionResponse verifyAction,
            long size,
            string oid)
        {
            var request = BuildRequestToConfirmBlob(verifyAction, size, oid);
            try
            {
                using (var resp = request.GetResponse() as HttpWebResponse)
                {
                }
            }
            catch (WebException e)
            {
                if (!IsUnauthorizedError(e))
                    throw;

                if (!string.IsNullOrEmpty(request.Headers[HttpRequestHeader.Authorization]))
                    throw;

                if (!IsSameServer(verifyAction.Href, mGitLfsUrl))
                    throw;

                if (IsSshUri(mRepoUrl) && mGitAuthenticationExpiresForSsh <= DateTime.Now)
                {
                    RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken,
                            out mGitAuthenticationExpiresForSsh);
                }
                
                // The token is stored in the action's own header map, so later retries of this
                // verify through RunStorageRequestWithRetries send it from their first attempt.
                if (verifyAction.Headers == null)
                    verifyAction.Headers = new Dictionary<string, string>();

                verifyAction.Headers["Authorization"] = mGitAuthenticationToken;

                // A fresh request is built because an HttpWebRequest cannot be sent a second time.
                request = BuildRequestToConfirmBlob(verifyAction, size, oid);
                using (var resp = request.GetResponse() as HttpWebResponse)
                {
                }
            }
        }

        /// <summary>
        /// Builds the verify POST and writes its JSON body of size and oid before returning, so the
        /// caller only reads the response. Content-Type and Accept are set after the action's
        /// headers and override them, and the timeout is the fixed 5 seconds.
        /// </summary>
        static HttpWebRequest BuildRequestToConfirmBlob(
            ActionResponse verifyAction,
            long size,
            string oid)
        {
            var request = BuildRequestForActionResponse("POST", verifyAction);
            request.Timeout = mDefaultTimeoutMilliseconds;
            request.ContentType = "application/vnd.git-lfs+json";
            request.Accept = "application/vnd.git-lfs+json";

            var body = JsonConvert.SerializeObject(new BlobVerification()
            {
                Size = size,
                Oid = oid
            });

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(body);
            }

            return request;
        }

        /// <summary>
        /// Only an HTTP answer of 401 counts; timeouts and connection failures carry no
        /// HttpWebResponse and give false.
        /// </summary>
        static bool IsUnauthorizedError(WebException e)
        {
            var response = e.Response as HttpWebResponse;
            if (response == null)
                return false;

            return response.StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Same policy as ResolveStorageBlobsInBatchWithRetries: up to six attempts with growing
        /// pauses and no retry for ForeignSCMException. The final error is reported with the given
        /// URL; actionName only appears in log lines.
        /// </summary>
        static void RunStorageRequestWithRetries(Action action, string actionName, string url)
        {
            int retriesLeft = 0;

            while (true)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e)
                {
                    if (e is ForeignSCMException)
                        throw;

                    if (retriesLeft == MAX_RETRIES)
                        throw BuildLfsExceptionFromGenericException(e, url);

                    retriesLeft += 1;
                    Thread.Sleep(retriesLeft * 200);

                    mLog.InfoFormat(
                        "Retrying '{0}' request ({1}/{2}). Error:{3}{4}{5}",
                        actionName, retriesLeft, MAX_RETRIES,
                        e.Message, Environment.NewLine, e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Sets no timeout; each caller sets one that fits its request.
        /// </summary>
        static HttpWebRequest BuildRequestForActionResponse(
            string method,
            ActionResponse actionResponse)
        {
            var request = (HttpWebRequest)WebRequest.Create(actionResponse.Href);
            request.UserAgent = USER_AGENT;
            request.Method = method;
            CopyHeadersFromResponseToRequest(actionResponse, request);
            return request;
        }

        /// <summary>
        /// Copies the response body into the file until size bytes are written or the stream ends,
        /// reading at least once. With size 3000 and a body ending after 2000 bytes, a read of 0
        /// stops the loop and an IOException reports 3000 expected and 2000 received. The caller's
        /// loop retries it.
        /// </summary>
        static void WriteToFile(
            Stream responseStream,
            FileStream fileStream,
            long size)
        {
            // The buffer comes from a shared pool and goes back in finally; its actual length, not
            // BUFFER_SIZE, bounds each read.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(BUFFER_SIZE, BULK_MAX_SIZE);
            try
            {
                long totalBytesWriteen = 0;

                int numBytesRead = 0;
                bool moreToDo;
                do
                {
                    numBytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    fileStream.Write(buffer, 0, numBytesRead);
                    totalBytesWriteen += numBytesRead;
                    moreToDo = totalBytesWriteen < size && numBytesRead != 0;
                }
                while (moreToDo);

                if (totalBytesWriteen < size)
                    throw new IOException(string.Format(
                        "Expected {0} bytes but only {1} were received.", size, totalBytesWriteen));
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Copies the file from its current position into the request stream until a read returns
        /// 0, with the pooled buffer returned in finally.
        /// </summary>
        static void ReadFromFile(
            Stream requestStream,
            FileStream fileStream)
        {
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(BUFFER_SIZE, BULK_MAX_SIZE);
            try
            {
                int numBytesRead = 0;
                while ((numBytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStream.Write(buffer, 0, numBytesRead);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Sadly, some of the headers cannot be just set with the Headers property
        /// and we need the "extended" properties. Hence, this conversion.
        /// </summary>
        static void CopyHeadersFromResponseToRequest(
            ActionResponse response,
            HttpWebRequest request)
        {
            // Action headers are optional; without them the request keeps only what its builder
            // set.
            if (response.Headers == null)
                return;

            foreach (var header in response.Headers)
            {
                // The action's User-Agent is ignored so requests keep USER_AGENT. Keys are
                // compared exactly, including case.
                if (header.Key == "User-Agent")
                    continue;

                if (header.Key == "Accept")
                {
                    request.Accept = header.Value;
                    continue;
                }

                if (header.Key == "Content-Type")
                {
                    request.ContentType = header.Value;
                    continue;
                }

                if (header.Key == "Transfer-Encoding")
                {
                    // HttpWebRequest expresses chunked transfer through SendChunked; any other
                    // encoding goes to TransferEncoding.
                    if (header.Value == "chunked")
                        request.SendChunked = true;
                    else
                        request.TransferEncoding = header.Value;

                    continue;
                }

                request.Headers[header.Key] = header.Value;
            }
        }

        /// <summary>
        /// Allows 20 seconds per whole megabyte with a floor of BULK_MAX_SIZE, 100 seconds. A 3 MB
        /// object gets 100 s and a 50 MB object 1000 s, or 1,000,000 ms. Anything under 1 MB gets
        /// the floor because the division truncates.
        /// </summary>
        static int GetTimeoutMillisecondsFromSize(long size)
        {
            int sizeInMb = (int)(size / (1024 * 1024));
            int durationInSeconds = Math.Max(BULK_MAX_SIZE, 20 * sizeInMb);
            return durationInSeconds * 1000;
        }

        /// <summary>
        /// Only HTTP error answers are converted: their body is read, and its message becomes the
        /// BisyncLfsException text when it parses, otherwise the raw body does. Timeouts and
        /// connection errors come back as the original WebException, which the retry loops retry.
        /// </summary>
        static Exception BuildLfsExceptionFromFailedResponsePayload(WebException e)
        {
            if (e.Status != WebExceptionStatus.ProtocolError)
                return e;

            using (Stream responseStream = e.Response.GetResponseStream())
            {
                string payload = ReadStreamToEnd(responseStream);
                try
                {
                    var errorResponse = JsonConvert.DeserializeObject<GitHubLfsErrorResponse>(payload);

                    return new ForeignSCMLocalizableException("BisyncLfsException",
                                                              errorResponse.Message);
                }
                catch
                {
                    return new ForeignSCMLocalizableException("BisyncLfsException",
                                                              payload);
                }
            }
        }

        static string ReadStreamToEnd(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Used once retries run out; the message comes from the exception and the URL of the
        /// request that kept failing.
        /// </summary>
        static Exception BuildLfsExceptionFromGenericException(Exception e, string url)
        {
            return new ForeignSCMLocalizableException("BisyncLfsException",
                CheckMonoTlsError.GetMessageFromException(e, url));
        }

        const string USER_AGENT = "gitsync";
        const int BUFFER_SIZE = 1024 * 1024;
        /// <summary>
        /// Objects per batch request; also reused as the minimum transfer timeout in seconds and as
        /// the second argument when taking pooled buffers.
        /// </summary>
        const int BULK_MAX_SIZE = 100;
        /// <summary>
        /// Retries after the first attempt, so six attempts in total.
        /// </summary>
        const int MAX_RETRIES = 5;
        /// <summary>
        /// Timeout for batch and verify requests; transfers use the size-based timeout instead.
        /// </summary>
        static readonly int mDefaultTimeoutMilliseconds = 5000;
        static ILog mLog = LogManager.GetLogger("Git");
        readonly string mRepoUrl;
        readonly CommandType mCommandType;
        /// <summary>
        /// Batch endpoint; set by the constructor and changed by UpdateGitLfsConfigUrl and each SSH
        /// credential refresh.
        /// </summary>
        string mGitLfsUrl;
        /// <summary>
        /// Complete Authorization value sent to the batch endpoint and, under the server checks
        /// above, to download and verify URLs.
        /// </summary>
        string mGitAuthenticationToken;

        const string sshUrlPrefix = "git@";
        const string expectedSshFormat = "git@server:user/repository";

        /// <summary>
        /// Appended to every LFS base URL to reach the batch API.
        /// </summary>
        const string gitHubLfsBatchEndpoint = "/objects/batch";
    }
}
