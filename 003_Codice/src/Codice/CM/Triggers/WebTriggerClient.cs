/*
 * Sends a trigger's data as an HTTP request to a URL described by a web trigger configuration
 * string. ExecuteTrigger parses that configuration and then takes one of two paths. It either
 * sends once and throws on a non-success response, or it hands the work to a background task that
 * retries transient failures and only logs the outcome. Both paths call BuildRequestInfo, which
 * decrypts secrets, substitutes @variables, adds authentication, delivery-id and signature headers
 * and serializes a JSON body; CreateHttpRequestMessage then turns that RequestInfo into a fresh
 * HttpRequestMessage for each send. The HttpClient, buffer pool, backoff function and a 50-slot
 * semaphore are shared by every trigger run through one instance.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Triggers
{
    internal partial class WebTriggerClient : IWebTriggerClient
    {
        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            // The configuration is parsed from the uri string on every call; an unparsable value
            // throws before any request is built, in both sync and fire-and-forget modes.
            if (!ParseWebTriggerConfig.TryParse(uri.AsSpan(), out WebTriggerConfig config))
                throw new Exception("Invalid web trigger configuration: " + uri);

            if (config.FireAndForget)
            {
                // The task is neither awaited nor stored, so the caller returns at once and never
                // sees the outcome; ExecuteFireAndForget catches its own failures and only logs
                // them. Instance fields are passed as arguments because the worker is static.
                Task.Run(() => ExecuteFireAndForget(
                    config,
                    environmentVariables,
                    plasticVariables,
                    rawInput,
                    inputLines,
                    humanReadableMessage,
                    mGetAttemptBackoff,
                    mBufferPool,
                    mHttpClient,
                    mThrottle));
                return;
            }

            // Synchronous mode makes a single send with no retries and no throttle, and a failure
            // reaches the caller as an exception.
            ExecuteSync(
                config,
                environmentVariables,
                plasticVariables,
                rawInput,
                inputLines,
                humanReadableMessage,
                mBufferPool,
                mHttpClient);
        }

        static void ExecuteSync(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            FlexibleBufferPool bufferPool,
            HttpClient httpClient)
        {
            RequestInfo requestInfo = BuildRequestInfo(
                config,
                environmentVariables,
                plasticVariables,
                rawInput,
                inputLines,
                humanReadableMessage,
                bufferPool);

            using HttpRequestMessage requestMessage = CreateHttpRequestMessage(requestInfo);
            using HttpResponseMessage responseMessage = httpClient.Send(requestMessage);

            if (responseMessage.IsSuccessStatusCode)
                return;

            // Any non-2xx status is a failure. The body is read synchronously and logged with the
            // URL cut at its path, so the query is left out. The body then becomes the thrown
            // exception's message.
            string responseBody = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            mLog.ErrorFormat(
                "Web trigger to '{0}': failed ({1}): {2}",
                requestInfo.Uri.GetLeftPart(UriPartial.Path),
                (int)responseMessage.StatusCode,
                responseBody);
            throw new Exception(responseBody);
        }

        /// <summary>
        /// Builds the request once, then tries up to MAX_ATTEMPTS times. Retries happen for 408,
        /// 429 and 5xx responses and for HttpRequestExceptions other than a denied socket. Every
        /// other outcome ends the loop with a log entry, so no exception escapes this task.
        /// </summary>
        static async Task ExecuteFireAndForget(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            Func<int, TimeSpan> getAttemptBackoff,
            FlexibleBufferPool bufferPool,
            HttpClient httpClient,
            SemaphoreSlim throttle)
        {
            RequestInfo requestInfo;
            try
            {
                // Built once outside the loop, so every attempt reuses the same decrypted values,
                // body, signature and X-BELBENEX-DeliveryId. A failure here, such as an encryption
                // key that is not valid base64, is logged and ends the trigger without any send.
                requestInfo = BuildRequestInfo(
                config,
                environmentVariables,
                plasticVariables,
                rawInput,
                inputLines,
                humanReadableMessage,
                bufferPool);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Web trigger: failed to build request: {0}", e.Message);
                return;
            }

            int attempt = 1;
            while (true)
            {
                string attemptLabel = $"Web trigger (attempt {attempt}/{MAX_ATTEMPTS})";
                try
                {
                    // The semaphore is held only around SendAsync and released in finally, so at
                    // most 50 requests per client are in flight, while reading responses and
                    // backoff delays take no slot.
                    await throttle.WaitAsync().ConfigureAwait(false);
                    HttpResponseMessage responseMessage;
                    try
                    {
                        using HttpRequestMessage requestMessage = CreateHttpRequestMessage(requestInfo);
                        // A new HttpRequestMessage is created for each attempt because HttpClient
                        // does not send the same message twice; the message is disposed when this
                        // block ends, while the response is kept for the checks below.
                        responseMessage = await httpClient
                            .SendAsync(requestMessage)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        throttle.Release();
                    }

                    using (responseMessage)
                    {
                        if (responseMessage.IsSuccessStatusCode)
                            return;

                        int statusCode = (int)responseMessage.StatusCode;
                        // Trace: a 503 on attempt 1 is transient and 1 < 4, so the loop waits and
                        // retries as attempt 2. A 503 on attempt 4, or a 404 on any attempt, falls
                        // through to logging the body and stopping.
                        if (IsTransientStatus(statusCode) && attempt < MAX_ATTEMPTS)
                        {
                            // A Retry-After header can lengthen the wait but never make it shorter
                            // than the backoff; see DelayAsync.
                            TimeSpan retryAfter = Policy.GetRetryAfter(responseMessage);
                            await DelayAsync(attempt, retryAfter, getAttemptBackoff)
                                .ConfigureAwait(false);
                            attempt++;
                            continue;
                        }

                        string responseContent = await responseMessage.Content
                            .ReadAsStringAsync()
                            .ConfigureAwait(false);
                        mLog.ErrorFormat(
                            "{0}: failed ({1}): {2}",
                            attemptLabel,
                            statusCode,
                            responseContent);
                        return;
                    }
                }
                catch (HttpRequestException e)
                {
                    // A denied socket counts as a policy block: it is logged at debug level and
                    // never retried.
                    if (IsAddressNotAllowed(e))
                    {
                        mLog.DebugFormat("{0}: blocked by policy: {1}", attemptLabel, e.Message);
                        return;
                    }
                    if (attempt >= MAX_ATTEMPTS)
                    {
                        mLog.ErrorFormat("{0}: failed: {1}", attemptLabel, e.Message);
                        return;
                    }
                    // Network errors carry no Retry-After, so only the configured backoff is
                    // waited.
                    await DelayAsync(attempt, TimeSpan.Zero, getAttemptBackoff).ConfigureAwait(false);
                    attempt++;
                }
                catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
                {
                    // An HttpClient timeout ends the trigger without a retry and is logged only at
                    // debug level.
                    mLog.DebugFormat("{0}: took too long to respond", attemptLabel);
                    return;
                }
                catch (Exception e)
                {
                    // Any other exception, including a cancellation not caused by a timeout, is
                    // logged once and not retried.
                    mLog.ErrorFormat("{0}: failed: {1}", attemptLabel, e.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Order matters here. Secrets are decrypted first because the URL, header values and
        /// signing secret may refer to decrypted variables. The Authorization header is taken from
        /// the URL's user info before that info is stripped from the URI.
        /// </summary>
        static RequestInfo BuildRequestInfo(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            FlexibleBufferPool bufferPool)
        {
            DecryptSecrets(config, plasticVariables, bufferPool);

            Uri uri = new Uri(ReplaceVariables(config.Url, config.Variables));
            // The extra capacity is for the three headers that may be added below: Authorization,
            // delivery id and signature.
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>(
                config.Headers.Count + 3);

            foreach (KeyValuePair<string, string> header in config.Headers)
            {
                headers.Add(new KeyValuePair<string, string>(
                    header.Key,
                    ReplaceVariables(header.Value, config.Variables)));
            }

            if (ContainsBasicAuthentication(uri.UserInfo))
            {
                headers.Add(new KeyValuePair<string, string>(
                    "Authorization",
                    GetBasicAuthenticationValue(uri.UserInfo)));
            }

            // A new GUID is made per build, so all retries of one fire-and-forget trigger share
            // one delivery id, while each trigger run gets a different one.
            headers.Add(new KeyValuePair<string, string>(
                "X-BELBENEX-DeliveryId",
                Guid.NewGuid().ToString()));

            uri = GetUriWithoutUserInfo(uri);

            // GET and HEAD requests carry no body and so never get a signature header.
            if (!MethodAllowsRequestBody(config.HttpMethod))
                return new RequestInfo(config.HttpMethod, uri, headers, null);

            string body = GetSerializedData(
                environmentVariables,
                config.JsonInput,
                rawInput,
                inputLines,
                FormatWebTriggerMessage.HumanReadableMessageToString(humanReadableMessage));

            // The signature is added only when there is both a signing secret and a non-empty
            // body; otherwise the request goes out unsigned.
            if (string.IsNullOrEmpty(config.SigningSecret) || string.IsNullOrEmpty(body))
                return new RequestInfo(config.HttpMethod, uri, headers, body);

            // The secret also goes through variable substitution, so it can be written as an
            // @variable whose value was decrypted above.
            byte[] hashBytes = SignBody(
                body,
                ReplaceVariables(config.SigningSecret, config.Variables),
                bufferPool);

            headers.Add(new KeyValuePair<string, string>(
                SIGNATURE_HEADER,
                ConvertToHexStringLower(hashBytes)));

            return new RequestInfo(config.HttpMethod, uri, headers, body);
        }

        /// <summary>
        /// Overwrites config.SigningSecret and each config.Variables value in place with
        /// DecryptIfNeeded's result. The key comes from the plastic variables and may be null.
        /// </summary>
        static void DecryptSecrets(
            WebTriggerConfig config,
            Dictionary<string, string> plasticVariables,
            FlexibleBufferPool bufferPool)
        {
            byte[] encryptionKey = TryGetEncryptionKey(plasticVariables);
            config.SigningSecret = DecryptWebTriggerSecret.DecryptIfNeeded(
                config.SigningSecret,
                encryptionKey,
                bufferPool);

            for (int i = 0; i < config.Variables.Count; i++)
            {
                KeyValuePair<string, string> variable = config.Variables[i];
                config.Variables[i] = new KeyValuePair<string, string>(
                    variable.Key,
                    DecryptWebTriggerSecret.DecryptIfNeeded(
                        variable.Value,
                        encryptionKey,
                        bufferPool));
            }
        }

        /// <summary>
        /// Returns null when the variables, the _privateTriggerEncryptionKey entry or its value are
        /// missing or empty. A value that is not valid base64 makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        static byte[] TryGetEncryptionKey(Dictionary<string, string> plasticVariables)
        {
            if (plasticVariables == null)
                return null;

            if (!plasticVariables.TryGetValue("_privateTriggerEncryptionKey", out string encoded))
            {
                return null;
            }

            if (string.IsNullOrEmpty(encoded))
                return null;

            return Convert.FromBase64String(encoded);
        }

        static bool IsAddressNotAllowed(HttpRequestException exception)
        {
            return exception.InnerException is SocketException socketException
                && socketException.SocketErrorCode == SocketError.AccessDenied;
        }

        /// <summary>
        /// 408 Request Timeout, 429 Too Many Requests and every 5xx code are retryable; for
        /// example, 503 returns true and 404 returns false.
        /// </summary>
        static bool IsTransientStatus(int statusCode)
        {
            return statusCode == (int)HttpStatusCode.RequestTimeout
                || statusCode == (int)HttpStatusCode.TooManyRequests
                || (statusCode >= 500 && statusCode < 600);
        }

        /// <summary>
        /// Only user info containing a colon yields an Authorization header; user info without one
        /// gets no header but is still stripped from the URI.
        /// </summary>
        static bool ContainsBasicAuthentication(string userInfo)
        {
            return !string.IsNullOrEmpty(userInfo) && userInfo.Contains(':');
        }

        /// <summary>
        /// Called once per send because a request message is not reused. Configured headers are
        /// added without validation, and since TryAddWithoutValidation's result is ignored, a
        /// header the collection rejects is skipped without error. On any exception the message is
        /// disposed before rethrowing, because the caller owns it only once it is returned.
        /// </summary>
        static HttpRequestMessage CreateHttpRequestMessage(RequestInfo info)
        {
            HttpRequestMessage message = new HttpRequestMessage(info.Method, info.Uri);
            try
            {
                message.Headers.Add("Accept", "text/plain");

                foreach (KeyValuePair<string, string> header in info.Headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);

                if (info.Body == null)
                    return message;

                // StringContent sets Content-Type to application/json with a UTF-8 charset; a null
                // body leaves the request without content.
                message.Content = new StringContent(
                    info.Body,
                    System.Text.Encoding.UTF8,
                    "application/json");
                return message;
            }
            catch
            {
                message.Dispose();
                throw;
            }
        }

        static bool MethodAllowsRequestBody(HttpMethod method)
        {
            return method != HttpMethod.Get && method != HttpMethod.Head;
        }

        /// <summary>
        /// Read-only description of one request, built once and turned into a new
        /// HttpRequestMessage for each attempt.
        /// </summary>
        sealed class RequestInfo
        {
            internal readonly HttpMethod Method;
            internal readonly Uri Uri;
            internal readonly IReadOnlyList<KeyValuePair<string, string>> Headers;
            internal readonly string Body;

            internal RequestInfo(
                HttpMethod method,
                Uri uri,
                IReadOnlyList<KeyValuePair<string, string>> headers,
                string body)
            {
                Method = method;
                Uri = uri;
                Headers = headers;
                Body = body;
            }
        }

        /// <summary>
        /// Produces a JSON object whose keys are the environment variables plus "content" (the
        /// human-readable message) and "INPUT". Those two are written last, so an environment
        /// variable with either name is overwritten.
        /// </summary>
        static string GetSerializedData(
            Dictionary<string, string> environmentVariables,
            bool jsonInput,
            object rawInput,
            List<string> inputLines,
            string humanReadableMessage)
        {
            Dictionary<string, object> data = new Dictionary<string, object>(
                environmentVariables.Count + 2);
            foreach (KeyValuePair<string, string> variable in environmentVariables)
                data[variable.Key] = variable.Value;

            data[CONTENT_KEY] = humanReadableMessage;
            // With jsonInput, INPUT is rawInput if it is set, else the lines as an array if there
            // are any, else null. Without jsonInput, INPUT is the lines serialized to a string, so
            // ["a","b"] ends up as the JSON string "[\"a\",\"b\"]" inside the object, and null
            // lines give "[]".
            data[INPUT_KEY] = jsonInput
                ? (rawInput ?? (inputLines?.Count > 0 ? (object)inputLines : null))
                : (object)Serialize(inputLines ?? new List<string>(0));

            return Serialize(data);
        }

        static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, mJsonSerializerOptions);
        }

        static Uri GetUriWithoutUserInfo(Uri uri)
        {
            if (string.IsNullOrEmpty(uri.UserInfo))
                return uri;

            UriBuilder uriBuilder = new UriBuilder(uri)
            {
                UserName = string.Empty,
                Password = string.Empty,
            };
            return uriBuilder.Uri;
        }

        static string ReplaceVariables(
            string text,
            List<KeyValuePair<string, string>> variables)
        {
            if (variables.Count == 0 || text.IndexOf('@') < 0)
                return text;

            string result = text;
            foreach (KeyValuePair<string, string> variable in variables)
                result = result.Replace("@" + variable.Key, variable.Value);
            return result;
        }

        /// <summary>
        /// Decodes percent-escapes in the user info, then base64-encodes its ISO-8859-1 bytes;
        /// "user:pass" gives "Basic dXNlcjpwYXNz".
        /// </summary>
        static string GetBasicAuthenticationValue(string userInfo)
        {
            return "Basic " + Convert.ToBase64String(
                System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(Uri.UnescapeDataString(userInfo)));
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 body, keyed with the UTF-8 secret. It returns 32
        /// bytes, which ConvertToHexStringLower turns into 64 lowercase hex characters.
        /// </summary>
        static byte[] SignBody(string body, string secret, FlexibleBufferPool bufferPool)
        {
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(body);
            // The pooled buffer may be longer than byteCount, so only the bytesCount bytes
            // actually encoded are hashed; the buffer goes back to the pool in finally even if
            // hashing throws.
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(byteCount);
            try
            {
                int bytesCount = System.Text.Encoding.UTF8.GetBytes(body, 0, body.Length, buffer, 0);
                using HMACSHA256 hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret));
                return hmac.ComputeHash(buffer, 0, bytesCount);
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        static string ConvertToHexStringLower(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Waits the backoff of the attempt, or the server's Retry-After when that is longer.
        /// </summary>
        static Task DelayAsync(
            int attempt, TimeSpan retryAfter, Func<int, TimeSpan> getAttemptBackoff)
        {
            // For example, a 2 s backoff with a 10 s Retry-After waits 10 s; with no Retry-After
            // (zero), the backoff alone is waited.
            TimeSpan backoff = getAttemptBackoff(attempt);
            return Task.Delay(retryAfter > backoff ? retryAfter : backoff);
        }

        static class Policy
        {
            /// <summary>
            /// The wait the response's Retry-After header asks for (a delay or a date); zero when
            /// it has none or the date has passed.
            /// </summary>
            internal static TimeSpan GetRetryAfter(HttpResponseMessage response)
            {
                RetryConditionHeaderValue retryAfter = response.Headers.RetryAfter;

                if (retryAfter == null)
                    return TimeSpan.Zero;

                // The delta form takes precedence over a date.
                if (retryAfter.Delta.HasValue)
                    return retryAfter.Delta.Value;

                if (!retryAfter.Date.HasValue)
                    return TimeSpan.Zero;

                // A date 30 s ahead waits 30 s; a past date gives zero, so only the backoff
                // applies.
                TimeSpan untilDate = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                return untilDate > TimeSpan.Zero ? untilDate : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// getAttemptBackoff is called with the number of the attempt that just failed, from 1 to
        /// MAX_ATTEMPTS - 1, since no delay follows the last attempt.
        /// </summary>
        internal WebTriggerClient(
            HttpClient httpClient,
            FlexibleBufferPool bufferPool,
            Func<int, TimeSpan> getAttemptBackoff)
        {
            mHttpClient = httpClient;
            mBufferPool = bufferPool;
            mGetAttemptBackoff = getAttemptBackoff;
            // Limits this instance's concurrent fire-and-forget sends to 50; the synchronous path
            // does not use it.
            mThrottle = new SemaphoreSlim(50);
        }

        readonly HttpClient mHttpClient;
        readonly FlexibleBufferPool mBufferPool;
        readonly Func<int, TimeSpan> mGetAttemptBackoff;
        readonly SemaphoreSlim mThrottle;

        /// <summary>
        /// Total tries including the first, so at most three delays occur.
        /// </summary>
        const int MAX_ATTEMPTS = 4;
        const string INPUT_KEY = "INPUT";
        const string CONTENT_KEY = "content";
        const string SIGNATURE_HEADER = "X-BELBENEX-Signature";

        /// <summary>
        /// IncludeFields puts public fields, not only properties, of rawInput and other values into
        /// the JSON.
        /// </summary>
        static readonly JsonSerializerOptions mJsonSerializerOptions = new JsonSerializerOptions
        {
            IncludeFields = true
        };

        static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");
    }
}
