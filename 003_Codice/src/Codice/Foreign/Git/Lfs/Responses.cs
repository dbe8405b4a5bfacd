/*
 * Data shapes for the Git LFS batch exchange, serialized with Newtonsoft.Json. A BatchRequest
 * built from a list of BlobRequest items goes out, and the reply is read into GitHubLfsResponse,
 * whose BlobResponse items carry either actions with URLs and headers or an error. The other
 * classes hold an error message, the reply to an SSH authentication, and the oid and size sent for
 * verification.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    public class BatchRequest
    {
        [JsonProperty("operation")]
        public string Operation;

        [JsonProperty("transfers")]
        public string[] Transfers;

        [JsonProperty("objects")]
        public BlobRequest[] Objects;

        const string OPERATION_UPLOAD = "upload";
        const string OPERATION_DOWNLOAD = "download";

        /// <summary>
        /// Both builders share this one array, offering only the basic transfer adapter.
        /// </summary>
        static readonly string[] TRANSFERS = new string[] { "basic" };

        /// <summary>
        /// Copies the list into an array, so later changes to the list do not alter the request;
        /// the upload builder differs only in the operation.
        /// </summary>
        public static BatchRequest BuildDownloadBatchRequest(List<BlobRequest> requests)
        {
            BatchRequest result = new BatchRequest();
            result.Operation = OPERATION_DOWNLOAD;
            result.Transfers = TRANSFERS;
            result.Objects = requests.ToArray();
            return result;
        }

        public static BatchRequest BuildUploadBatchRequest(List<BlobRequest> requests)
        {
            BatchRequest result = new BatchRequest();
            result.Operation = OPERATION_UPLOAD;
            result.Transfers = TRANSFERS;
            result.Objects = requests.ToArray();
            return result;
        }
    }

    public class BlobRequest
    {
        [JsonProperty("oid")]
        public string Oid;

        [JsonProperty("size")]
        public long Size;

        /// <summary>
        /// Kept out of the JSON so the local path can travel with the request without being sent.
        /// </summary>
        [JsonIgnore]
        public string Path;
    }


    public class GitHubLfsResponse
    {
        [JsonProperty("objects")]
        public BlobResponse[] Objects;
    }

    public class GitHubLfsErrorResponse
    {
        [JsonProperty("message")]
        public string Message;
    }

    public class BlobResponse
    {
        [JsonProperty("oid")]
        public string Oid;

        [JsonProperty("size")]
        public long Size;

        [JsonProperty("actions")]
        public ActionsResponse Actions;

        [JsonProperty("error")]
        public BlobError Error;
    }

    public class BlobError
    {
        [JsonProperty("code")]
        public int HttpStatusCode;

        [JsonProperty("message")]
        public string Message;
    }

    public class ActionsResponse
    {
        [JsonProperty("upload")]
        public ActionResponse Upload;
        [JsonProperty("download")]
        public ActionResponse Download;
        [JsonProperty("verify")]
        public ActionResponse Verify;
    }

    public class ActionResponse
    {
        [JsonProperty("href")]
        public string Href;
        [JsonProperty("header")]
        public Dictionary<string, string> Headers;
    }

    public class GitHubSshLfsAuthenticateResponse
    {
        [JsonProperty("header")]
        public Dictionary<string, string> Headers;
        [JsonProperty("href")]
        public string Href;
        /// <summary>
        /// Stays zero when the reply has no expires_in field.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn;
    }

    public class BlobVerification
    {
        [JsonProperty("size")]
        public long Size;

        [JsonProperty("oid")]
        public string Oid;
    }
}
