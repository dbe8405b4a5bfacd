/*
 * Implements IRestApi by uploading a stream of events with an HTTP PUT to the "/event" web API
 * endpoint. It tries each token built for the cloud-edition default user in turn. The first
 * response whose error code is Ok returns true. After a failed attempt the stream is rewound for
 * the next token, or the method gives up if the stream cannot seek. Any exception, including HTTP
 * errors raised while getting the response, is logged along with its inner exception and reported
 * as false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

using Newtonsoft.Json;

using Codice.LogWrapper;
using Codice.Client.Common.WebApi;

using CodiceApp.EventTracking;
using static CodiceApp.EventTracking.EventSender;

namespace Codice.Client.Common.EventTracking
{
    public class SimpleEventSenderRestApi : IRestApi
    {
        /// <summary>
        /// Uses the default set of web API URIs.
        /// </summary>
        public SimpleEventSenderRestApi(): this(PlasticWebApiUris.BuildDefault()) { }

        public SimpleEventSenderRestApi(PlasticWebApiUris webApiUris)
        {
            mWebApiUris = webApiUris;
        }

        bool IRestApi.PutEvents(Stream eventsStream)
        {
            Uri endpoint = mWebApiUris.GetEventsUri("/event");

            try
            {
                List<string> tokens = CmConnection.Get().BuildWebApiTokensForCloudEditionDefaultUser();
                foreach (string token in tokens)
                {
                    RegisterEventsResponse response = PutStream<RegisterEventsResponse>(
                        endpoint,
                        token,
                        eventsStream);

                    // A null response, for example from an empty JSON body, counts as a failure
                    // and moves on to the next token.
                    if (response != null && response.Error == RegisterEventsResponse.ErrorCode.Ok)
                        return true;

                    mLog.DebugFormat(
                        "Could not send event. Server returned error code {0} ({1}): {2}",
                        response?.ErrorCodeValue, response?.Error, response?.Message);

                    // PutStream reads the stream to its end, so a retry with the next token needs
                    // the position back at zero.
                    if (eventsStream.CanSeek)
                    {
                        //we are about to do a retry, prepare the stream for that
                        eventsStream.Position = 0;
                    }
                    else
                    {
                        mLog.Debug("The events stream is not seekable, cannot retry the operation again");
                        return false;
                    }
                }

                // Reached when the token list is empty or every token's response was an error.
                mLog.Debug("Could not find a valid token to send events");
                return false;
            }
            catch (Exception ex)
            {
                LogException(ex, endpoint);
                return false;
            }
        }

        /// <summary>
        /// The stream must support Length, and it is expected to be at its start, because
        /// ContentLength is the full length while copying begins at the current position. The body
        /// is copied in 32 KB chunks, and the JSON response is deserialized into T.
        /// </summary>
        static T PutStream<T>(
            Uri endpoint,
            string authToken,
            Stream stream)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "PUT";
            request.ContentLength = stream.Length;
            request.ContentType = "application/octet-stream";
            request.Accept = "application/json";
            // The token is sent unchanged after the "Basic" scheme name.
            request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + authToken);

            using (Stream s = request.GetRequestStream())
            {
                byte[] buffer = new byte[32 * 1024];
                int read = 0;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    s.Write(buffer, 0, read);
                }
            }

            using (HttpWebResponse response = (request.GetResponse() as HttpWebResponse))
            {
                using (StreamReader streamReader =
                    new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Messages go to the error log, while stack traces are logged only at debug level. Only
        /// the first level of inner exception is logged.
        /// </summary>
        static void LogException(Exception ex, Uri endpoint)
        {
            mLog.ErrorFormat(
                "There was an error while calling '{0}': {1}",
                endpoint.ToString(), ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

            if (ex.InnerException == null)
                return;

            mLog.ErrorFormat("Inner exception: {0}", ex.InnerException.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.InnerException.StackTrace);
        }

        readonly PlasticWebApiUris mWebApiUris;

        static readonly ILog mLog = LogManager.GetLogger("EventSenderRestApi");
    }

}
