/*
 * Sends a trigger event to a Discord webhook as a JSON POST. ExecuteTrigger has FormatMessage turn
 * the human-readable message into a DiscordMessage with one embed, serializes it with Json.NET,
 * and has BuildRequest wrap it in a request, adding Basic authorization when the URI carries user
 * info. The request goes synchronously through the HttpClient passed in, cancelled after the given
 * timeout. A failed send or a non-success status reaches the caller as an exception. Footer,
 * Embeds and DiscordMessage are the JSON shapes posted.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    internal class DiscordWebTriggerClient: IWebTriggerClient
    {
        /// <summary>
        /// The HttpClient is only stored, never disposed here, so its lifetime belongs to the
        /// caller; the timeout is applied again on each send.
        /// </summary>
        internal DiscordWebTriggerClient(HttpClient httpClient, TimeSpan timeout)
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
            // Only the human-readable message is posted; the variables, raw input and input lines
            // are not used by this client.
            string serializedData = GetSerializedData(
                FormatMessage(
                    humanReadableMessage));

            // The nested using blocks dispose the response, then the token source, then the
            // request, even when the throw below leaves the method.
            using (HttpRequestMessage request = BuildRequest(uri, serializedData))
            {
                using (CancellationTokenSource cancellation = new CancellationTokenSource(mTimeout))
                {
                    // The token source cancels the send once the configured timeout elapses.
                    using (HttpResponseMessage response = mHttpClient.Send(request, cancellation.Token))
                    {
                        // Any 2xx status counts as delivered and nothing from the body is read.
                        if (response.IsSuccessStatusCode)
                            return;

                        // A non-success response becomes an exception carrying the response body
                        // as its message.
                        throw new Exception(
                            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    }
                }
            }
        }

        /// <summary>
        /// User info embedded in the URI, such as "user:pass@host", becomes a Basic Authorization
        /// header; the request is disposed if building it fails.
        /// </summary>
        static HttpRequestMessage BuildRequest(string uri, string body)
        {
            // A malformed or relative uri makes the Uri constructor throw here, before the try
            // block, when there is no request yet to dispose.
            HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(uri));

            try
            {
                string authorization;
                if (TryGetBasicAuthorization(request.RequestUri.UserInfo, out authorization))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }

                request.Headers.TryAddWithoutValidation("Accept", "text/plain");
                // StringContent encodes the body as UTF-8 and sets a text/plain content type; the
                // next line replaces it with application/json, which carries no charset.
                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                return request;
            }
            catch
            {
                request.Dispose();
                throw;
            }
        }

        static bool TryGetBasicAuthorization(string userInfo, out string authorization)
        {
            // Only user info containing a colon produces a header.
            if (string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":"))
            {
                authorization = null;
                return false;
            }

            // Latin-1 encoding maps each character up to U+00FF to one byte; for "a:b" the header
            // is "Basic YTpi".
            var byteArray = Encoding.GetEncoding("ISO-8859-1").GetBytes(Uri.UnescapeDataString(userInfo));

            // The bytes encoded are the unescaped user info, so "user%40x:pw" is sent as
            // "user@x:pw", while the colon check above looked at the raw text.
            authorization = "Basic " + Convert.ToBase64String(byteArray);
            return true;
        }

        static DiscordMessage FormatMessage(HumanReadableMessage humanReadableMessage)
        {
            DiscordMessage discordMessage = new DiscordMessage();

            TriggersMessageDetails messageDetails;
            // An action with no entry still posts a message, with empty content and description
            // but with the author title and the footer.
            bool hasDetails = FormatWebTriggerMessage.MessageDetailsList.TryGetValue(
                humanReadableMessage.Action, out messageDetails);

            // The title is capped at 2000 characters, and after-action messages use "New" while
            // pre-action ones use "Next".
            discordMessage.Content = !hasDetails ? string.Empty : FormatWebTriggerMessage.GetTitle(humanReadableMessage,
                humanReadableMessage.IsAfterAction ? NEW : NEXT, MAX_MESSAGE_SIZE);

            string footerText = humanReadableMessage.Repository + "@" + humanReadableMessage.Server;

            // Json.NET writes a null FooterSection as "footer": null, since no null handling is
            // set.
            Embeds embed = new Embeds
            {
                Color = COLOR,
                Description = !hasDetails ? string.Empty : FormatWebTriggerMessage.GetDescription(humanReadableMessage, messageDetails),
                Title = humanReadableMessage.Author,
                FooterSection = footerText.Length == 1
                    ? null
                    : new Footer { Text = footerText },
            };

            discordMessage.Embeds = new List<Embeds>()
            {
                embed
            };

            // The link is appended in angle brackets but is skipped for deletions.
            if (humanReadableMessage.IsAfterAction &&
                !string.IsNullOrEmpty(humanReadableMessage.PlasticLink) &&
                hasDetails && !messageDetails.IsDeleted)
            {
                // The message has just the one embed built above, so index 0 is always that embed.
                discordMessage.Embeds[0].Description +=
                    "\n <" + humanReadableMessage.PlasticLink + ">";
            }

            return discordMessage;
        }

        static string GetSerializedData(DiscordMessage humanReadableMessage)
        {
            return JsonConvert.SerializeObject(humanReadableMessage);
        }

        readonly HttpClient mHttpClient;
        readonly TimeSpan mTimeout;

        const int MAX_MESSAGE_SIZE = 2000;

        const int COLOR = 15234920;

        const string NEW = "New";

        const string NEXT = "Next";
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Footer
    {
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Embeds
    {
        [JsonProperty("color")]
        public int Color { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("footer")]
        public Footer FooterSection { get; set; }
    }

    /// <summary>
    /// The JsonProperty names fix the lower-case field names the webhook receives, such as
    /// "content" and "embeds", whatever the C# property names are.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class DiscordMessage
    {
        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("embeds")]
        public List<Embeds> Embeds { get; set; }
    }
}
