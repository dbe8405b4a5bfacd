/*
 * Builds the pieces of an outgoing web trigger call: a readable message for a trigger action and a
 * POST request carrying JSON. HumanReadableMessageToString joins the title from GetTitle, an
 * optional link and the body from GetDescription; both parts are driven by the action's entry in
 * MessageDetailsList. BuildRequest creates the request and adds Basic credentials taken from the
 * URI's user info. WriteDataToRequest then sends the body, and BuildWebResponseException turns a
 * response body into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    internal static class BuildWebTriggerHttpRequest
    {
        /// <summary>
        /// Request timeout in milliseconds, as HttpWebRequest.Timeout expects.
        /// </summary>
        internal const int WEB_TRIGGER_TIMEOUT = 5000;

        /// <summary>
        /// Template and flags per action, filled in by GetTitle. {0} is New or Next, {1} the
        /// backticked item name, {2} the backticked branch and {3} the backticked repository; an
        /// empty branch or repository leaves its slot blank. Actions without an entry get an empty
        /// title and no description.
        /// </summary>
        public static readonly Dictionary<EnumTriggerType, TriggersMessageDetails>
            MessageDetailsList = new Dictionary<EnumTriggerType, TriggersMessageDetails>
        {
            { EnumTriggerType.add, new TriggersMessageDetails { Message = "{0} checkin and data upload to {2}" } },
            { EnumTriggerType.chattvalue, new TriggersMessageDetails { Message = "Attribute {1} modified" } },
            { EnumTriggerType.checkin, new TriggersMessageDetails { Message = "{0} checkin to {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.clientcheckin, new TriggersMessageDetails { Message = "{0} client-side checkin to {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.clientcheckout, new TriggersMessageDetails { Message = "Item {1} is checked out" } },
            { EnumTriggerType.editreview, new TriggersMessageDetails { Message = "{0} comment to the review {1}" } },
            { EnumTriggerType.merge, new TriggersMessageDetails { Message = "{1} merged with {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.mkatt, new TriggersMessageDetails { Message = "{0} attribute {1}", IsCreated = true } },
            { EnumTriggerType.mkbranch, new TriggersMessageDetails { Message = "{0} branch {2}", IsCreated = true } },
            { EnumTriggerType.mklabel, new TriggersMessageDetails { Message = "{0} label {1}", NeedsCheckinSection = true, IsCreated = true } },
            { EnumTriggerType.mkrep, new TriggersMessageDetails { Message = "{0} repository {1}", IsCreated = true } },
            { EnumTriggerType.mkreview, new TriggersMessageDetails { Message = "{0} code review {1}", IsCreated = true } },
            { EnumTriggerType.mkworkspace, new TriggersMessageDetails { Message = "{0} workspace {1}", NeedsCheckinSection = true, IsCreated = true } },
            { EnumTriggerType.replicationread, new TriggersMessageDetails { Message = "Replication read operation on {3}" } },
            { EnumTriggerType.replicationwrite, new TriggersMessageDetails { Message = "Replication write operation on {3}" } },
            { EnumTriggerType.rmattribute, new TriggersMessageDetails { Message = "Attribute {1}", IsDeleted = true } },
            { EnumTriggerType.rmbranch, new TriggersMessageDetails { Message = "Branch {2}", IsDeleted = true } },
            { EnumTriggerType.rmchangeset, new TriggersMessageDetails { Message = "Changeset in {2}", IsDeleted = true } },
            { EnumTriggerType.rmlabel, new TriggersMessageDetails { Message = "Label {1}", IsDeleted = true } },
            { EnumTriggerType.rmrep, new TriggersMessageDetails { Message = "Repository {1}", IsDeleted = true } },
            { EnumTriggerType.security, new TriggersMessageDetails { Message = "Permissions have been modified in repository {3}" } },
            { EnumTriggerType.setselector, new TriggersMessageDetails { Message = "Selector from workspace {1} changed" } },
            { EnumTriggerType.update, new TriggersMessageDetails { Message = "Workspace {1} updated" } }
        };

        public static string HumanReadableMessageToString(HumanReadableMessage humanReadableMessage)
        {
            // After the action the title starts with New, before it with Next. Passing
            // int.MaxValue means the title is never truncated here.
            string humanReadableMessageString = GetTitle(
                humanReadableMessage,
                humanReadableMessage.IsAfterAction ? NEW : NEXT,
                int.MaxValue);

            humanReadableMessageString += Environment.NewLine;

            // The link is added only for messages sent after the action.
            if (humanReadableMessage.IsAfterAction && !string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                humanReadableMessageString += humanReadableMessage.PlasticLink;
                humanReadableMessageString += Environment.NewLine;
            }

            TriggersMessageDetails message;

            // An action with no template still returns the title line, which is empty in that
            // case, plus the newline.
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out message))
                return humanReadableMessageString;

            humanReadableMessageString += GetDescription(humanReadableMessage, message);

            return humanReadableMessageString;
        }

        public static string GetTitle(HumanReadableMessage humanReadableMessage, string newOrNextKey, int maxSize)
        {
            TriggersMessageDetails message;

            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out message))
                return string.Empty;

            // For a checkin after the action on branch main this gives "New checkin to `main`".
            // For mkbranch, the "{0} branch {2}" template plus IsCreated gives "New branch `main`
            // created".
            string humanReadableMessageString = string.Format(message.Message,
                    newOrNextKey,
                    "`" + humanReadableMessage.ItemName + "`",
                    !string.IsNullOrEmpty(humanReadableMessage.Branch) ? "`" + humanReadableMessage.Branch + "`" : string.Empty,
                    !string.IsNullOrEmpty(humanReadableMessage.Repository) ? "`" + humanReadableMessage.Repository + "`" : string.Empty
                );

            if (message.IsCreated)
                humanReadableMessageString += " created";

            if (message.IsDeleted)
                humanReadableMessageString += " deleted";

            // Attribute messages add where the attribute sits. A negative changeset number means
            // no changeset and is skipped.
            if (humanReadableMessage.IsAttribute)
            {
                if (!string.IsNullOrEmpty(humanReadableMessage.Branch))
                    humanReadableMessageString += string.Format(" on branch `{0}`", humanReadableMessage.Branch);

                if (humanReadableMessage.Changeset >= 0)
                    humanReadableMessageString += string.Format(" on changeset `{0}`", humanReadableMessage.Changeset);

                if (!string.IsNullOrEmpty(humanReadableMessage.Label))
                    humanReadableMessageString += string.Format(" on label `{0}`", humanReadableMessage.Label);
            }

            return TruncateHumanReadableMessage(humanReadableMessageString, maxSize);
        }

        /// <summary>
        /// Chooses the body. Checkin-style actions give the backticked changeset number followed by
        /// the comment, for example "`42` fix build". Delete actions give no body, and all other
        /// actions give the comment alone.
        /// </summary>
        public static string GetDescription(HumanReadableMessage humanReadableMessage, TriggersMessageDetails message)
        {
            string humanReadableMessageDescription = string.Empty;

            if (message.NeedsCheckinSection)
            {
                humanReadableMessageDescription = "`" + humanReadableMessage.Changeset.ToString() + "` " + humanReadableMessage.Comment;
                return humanReadableMessageDescription;
            }

            if (message.IsDeleted)
                return humanReadableMessageDescription;

            humanReadableMessageDescription = humanReadableMessage.Comment;

            return humanReadableMessageDescription;
        }

        /// <summary>
        /// Creates a POST request to the endpoint with JSON content, a plain-text Accept header and
        /// the 5000 ms timeout. The Uri constructor throws on a malformed endpoint string.
        /// </summary>
        internal static HttpWebRequest BuildRequest(string endPointUri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(endPointUri));

            AddBasicAuthenticationHeaderFromUri(request);

            request.Accept = TEXT_PLAIN;
            request.ContentType = APPLICATION_JSON;
            request.Method = POST_TYPE;
            request.Timeout = WEB_TRIGGER_TIMEOUT;

            return request;
        }

        /// <summary>
        /// Turns user info of the form user:password in the endpoint URI into an "Authorization:
        /// Basic" header, and ignores user info without a colon. Percent escapes are decoded first,
        /// then the text is encoded as ISO-8859-1 bytes before Base64.
        /// </summary>
        private static void AddBasicAuthenticationHeaderFromUri(HttpWebRequest webrequest)
        {
            var credentialsString = webrequest.RequestUri.UserInfo;

            if (string.IsNullOrEmpty(credentialsString) || !credentialsString.Contains(":"))
                return;

            string encodedAuthentication = Convert.ToBase64String(
                    Encoding.GetEncoding("ISO-8859-1").GetBytes(Uri.UnescapeDataString(credentialsString)));

            webrequest.Headers.Add(AUTHORIZATION, BASIC + encodedAuthentication);
        }

        /// <summary>
        /// Writes the body with StreamWriter's default UTF-8 encoding. Disposing the writer closes
        /// the request stream, which ends the body.
        /// </summary>
        internal static void WriteDataToRequest(
            HttpWebRequest request,
            string data)
        {
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(data);
            }
        }

        /// <summary>
        /// Wraps the response body text in an Exception as its message, and returns null when there
        /// is no response or no response stream. The using block disposes the given response, so
        /// callers must not use it afterwards.
        /// </summary>
        internal static Exception BuildWebResponseException(WebResponse webResponse)
        {
            if (webResponse == null)
                return null;

            using (WebResponse response = webResponse)
            {
                Stream responseStream = response.GetResponseStream();

                if (responseStream == null)
                    return null;

                using (StreamReader reader = new StreamReader(responseStream))
                {
                    return new Exception(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Returns the message unchanged when it fits in maxSize, and an empty string for null. A
        /// message ending in a ``` fence is cut to maxSize minus 20 characters and closed with a
        /// line of ... and a new fence, so markdown code blocks stay closed; for maxSize 100 and a
        /// 150-character message this keeps 80 characters. Other messages are cut to exactly
        /// maxSize.
        /// </summary>
        internal static string TruncateHumanReadableMessage(
            string humanReadableMessage, int maxSize)
        {
            if (humanReadableMessage == null)
                return string.Empty;

            if (humanReadableMessage.Length <= maxSize)
                return humanReadableMessage;

            if (humanReadableMessage.EndsWith(CODE_BLOCK_SEPARATOR))
            {
                return string.Format("{0}{1}...{1}{2}",
                    humanReadableMessage.Substring(
                        0,
                        maxSize - TRUNCATED_MESSAGE_LENGTH_GAP),
                    Environment.NewLine,
                    CODE_BLOCK_SEPARATOR);
            }

            return humanReadableMessage.Substring(0, maxSize);
        }

        private const string NEW = "New";
        private const string NEXT = "Next";

        private const string TEXT_PLAIN = "text/plain";
        private const string APPLICATION_JSON = "application/json";
        private const string POST_TYPE = "POST";
        private const string AUTHORIZATION = "Authorization";
        private const string BASIC = "Basic ";

        private const string CODE_BLOCK_SEPARATOR = "```";
        /// <summary>
        /// Room reserved for the appended newline, ellipsis and closing fence when truncating.
        /// </summary>
        private const int TRUNCATED_MESSAGE_LENGTH_GAP = 20;
    }
}
