/*
 * Posts a trigger notification to the Slack chat.postMessage API. ExecuteTrigger splits the
 * configured URI into API base, channel id and token. It builds the title and one attachment from
 * the HumanReadableMessage via FormatWebTriggerMessage, and serializes them with the environment
 * variables into a JSON body. That body is sent with a bearer token under the configured timeout.
 * A non-success status becomes an exception carrying the response body, and the caller-supplied
 * HttpClient is not disposed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    /// <summary>
    /// One element of the attachments array; Newtonsoft.Json writes each property under the name
    /// given in its JsonProperty attribute.
    /// </summary>
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class SlackAttachment
    {
        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("author_name")]
        public string AuthorName { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("footer")]
        public string Footer { get; set; }

        [JsonProperty("ts")]
        public long TimeStamp { get; set; }
    }

    internal class SlackWebTriggerClient : IWebTriggerClient
    {
        internal SlackWebTriggerClient(
            HttpClient httpClient,
            TimeSpan timeout)
        {
            mHttpClient = httpClient;
            mTimeout = timeout;
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            // Slack webtrigger format:
            // https://slack.com/api/chat.postMessage/<channel_id>/<token>

            int pos = uri.LastIndexOf('/');
            // Searches for the second-to-last slash: for .../chat.postMessage/CH1/TK, pos is the
            // slash before the token and token_pos the one before the channel, giving base
            // .../chat.postMessage, channel CH1 and token TK.
            int token_pos = uri.LastIndexOf('/', pos - 1);

            string channelId = uri.Substring(token_pos + 1, pos - token_pos - 1);
            string token = uri.Substring(pos + 1);
            string slackAPI = uri.Substring(0, token_pos);

            // After-action messages get the "New" key (linked when there is a PlasticLink), others
            // get "Next"; MAX_MESSAGE_SIZE is passed on as the size limit.
            string textMessage = humanReadableMessage.IsAfterAction?
                FormatWebTriggerMessage.GetTitle(humanReadableMessage, GetNewKey(humanReadableMessage), MAX_MESSAGE_SIZE) :
                FormatWebTriggerMessage.GetTitle(humanReadableMessage, NEXT, MAX_MESSAGE_SIZE);

            string body = GetSerializedData(
                environmentVariables,
                channelId,
                textMessage,
                GetAttachments(humanReadableMessage));

            using (var request = BuildRequest(slackAPI, token, body))
            using (var cancelTokenSource = new CancellationTokenSource(mTimeout))
            using (var response = mHttpClient.Send(request, cancelTokenSource.Token))
            {
                // Any 2xx status counts as delivered; otherwise the response body becomes the
                // exception message, which ExecuteWebTrigger logs and rethrows as a trigger
                // exception.
                if (response.IsSuccessStatusCode)
                    return;

                throw new Exception(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Returns plain "New", or Slack link markup &lt;PlasticLink|New&gt; when the message is
        /// after-action and has a non-empty PlasticLink.
        /// </summary>
        static string GetNewKey(HumanReadableMessage humanReadableMessage)
        {
            if (!humanReadableMessage.IsAfterAction ||
                string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                return NEW;
            }

            return string.Format("<{0}|{1}>", humanReadableMessage.PlasticLink, NEW);
        }

        static List<SlackAttachment> GetAttachments(HumanReadableMessage humanReadableMessage)
        {
            TriggersMessageDetails triggerMessageDetails;
            // Actions with no entry in MessageDetailsList produce an empty list, so the body still
            // carries an attachments key.
            if (!FormatWebTriggerMessage.MessageDetailsList.TryGetValue(humanReadableMessage.Action, out triggerMessageDetails))
            {
                return new List<SlackAttachment>();
            }

            string footer = humanReadableMessage.Repository + "@" + humanReadableMessage.Server;

            var attachment = new SlackAttachment
            {
                AuthorName = humanReadableMessage.Author,
                Color = COLOR,
                Footer = footer.Length == 1 ? string.Empty : footer,
                Text = FormatWebTriggerMessage.GetDescription(humanReadableMessage, triggerMessageDetails)
            };

            return new List<SlackAttachment> { attachment };
        }

        static HttpRequestMessage BuildRequest(string endPointUri, string token, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endPointUri));

            try
            {
                // Adds the header without running the header-format checks.
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                return request;
            }
            catch
            {
                // Disposes the half-built request, since on failure the caller's using block never
                // receives it.
                request.Dispose();
                throw;
            }
        }

        static string GetSerializedData(
            Dictionary<string, string> environment,
            string channelId,
            string textMessage,
            List<SlackAttachment> attachments)
        {
            // Environment variables become top-level JSON fields; the channel, text and
            // attachments keys set next overwrite any variable with the same name.
            var jsonDictionary = environment.ToDictionary(
                pair => pair.Key,
                pair => (object)pair.Value);

            jsonDictionary[CHANNEL_KEY] = channelId;
            jsonDictionary[TEXT_KEY] = textMessage;
            jsonDictionary[ATTACHMENTS_KEY] = attachments;
            return JsonConvert.SerializeObject(jsonDictionary);
        }

        readonly HttpClient mHttpClient;
        readonly TimeSpan mTimeout;

        const string CHANNEL_KEY = "channel";
        const string TEXT_KEY = "text";
        const string ATTACHMENTS_KEY = "attachments";

        const int MAX_MESSAGE_SIZE = 4000;

        const string NEW = "New";
        const string NEXT = "Next";
        const string COLOR = "#0096B9";
    }
}
