/*
 * Fetches an avatar for an email address from the Gravatar service. The address is trimmed,
 * lower-cased and hashed to hex. The hash goes into a request that asks for a 404 when no avatar
 * exists, a rating no stricter than pg, and an optional size. The blocking GET reports OK with the
 * image bytes on status 200, NotFound on any other status, and Failed with the exception when the
 * request throws.
 */
using System;
using System.Net.Http;
using Codice.LogWrapper;
using Codice.Utils;

namespace CodiceApp.Gravatar
{
    public static class GravatarImagesProvider
    {
        /// <summary>
        /// OK sets RawGravatar, Failed sets Exception, and NotFound sets neither.
        /// </summary>
        public class Result
        {
            public OperationResult ResultCode;
            public byte[] RawGravatar;
            public Exception Exception;

            public static Result Failed(Exception ex)
            {
                Result retVal = new Result();
                retVal.ResultCode = OperationResult.Error;
                retVal.Exception = ex;
                return retVal;
            }

            public static Result NotFound()
            {
                Result retVal = new Result();
                retVal.ResultCode = OperationResult.NotFound;
                return retVal;
            }

            public static Result OK(byte[] rawGravatar)
            {
                Result retVal = new Result();
                retVal.ResultCode = OperationResult.OK;
                retVal.RawGravatar = rawGravatar;
                return retVal;
            }

            public enum OperationResult { OK, NotFound, Error };
        }

        /// <summary>
        /// A size of -1 leaves the size parameter out of the request.
        /// </summary>
        public const int DEFAULT_SIZE = -1;

        const string GRAVATAR_ENDPOINT = "https://www.gravatar.com/avatar/{0}?d=404&r={1}";
        private enum MaximumMaturityRating { G, PG, R, X }

        public static Result TryDownloadGravatar(
            string email,
            HashAlgorithmType hashAlgorithmType
        )
        {
            return DownloadGravatar(
                    email, DEFAULT_SIZE, hashAlgorithmType);
        }

        public static Result DownloadGravatar(
            string email,
            int size,
            HashAlgorithmType hashAlgorithmType)
        {
            string hash = GetHashForGravatarEmail(email, hashAlgorithmType);
            Uri gravatarUri = BuildGravatarUri(hash, size,
                MaximumMaturityRating.PG);
            return DownloadGravatar(gravatarUri);
        }

        static string GetHashForGravatarEmail(string email,
            HashAlgorithmType hashAlgorithmType)
        {
            // Trimming and lower-casing first makes differently typed forms of one address give
            // the same hash.
            return Hashes.GetHexHashCode(email.Trim().ToLowerInvariant(), hashAlgorithmType);
        }

        static Uri BuildGravatarUri(string emailHash, int size,
            MaximumMaturityRating maxMaturityRating
        )
        {
            // The rating name is lower-cased, so PG becomes pg. With size 80, the query ends
            // d=404&r=pg&s=80.
            string endpoint = string.Format(GRAVATAR_ENDPOINT, emailHash,
                maxMaturityRating.ToString().ToLower());

            if (size != DEFAULT_SIZE)
            {
                endpoint += string.Format("&s={0}", size.ToString());
            }

            return new Uri(endpoint);
        }

        static Result DownloadGravatar(Uri uri)
        {
            try
            {
                // Result blocks the calling thread. A failed request arrives as an
                // AggregateException, which is caught below.
                HttpResponseMessage response = mHttpClient.GetAsync(uri).Result;

                // Any status other than 200, including server errors, is reported as NotFound.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    byte[] rawGravatar = response.Content.ReadAsByteArrayAsync().Result;
                    return Result.OK(rawGravatar);
                }
                else
                {
                    return Result.NotFound();
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Could not download gravatar with id '{0}'", uri);
                mLog.DebugFormat(ex.StackTrace);
                return Result.Failed(ex);
            }
        }

        static ILog mLog = LogManager.GetLogger("gravatar");
        // HttpClient should only be instantiated once and reused
        static HttpClient mHttpClient = new HttpClient();
    }
}
