/*
 * Sends email notifications for a trigger event through a transactional email HTTP API.
 * ExecuteTrigger reads the API key, sender and optional template from the trigger's private
 * variables and the recipient list from its uri argument. It then either hands review events to
 * HandleReviewTriggers or formats the generic human-readable message and posts it to the
 * configured recipients. For created reviews and newly created review comments, the review path
 * groups subscribers by subscription reason, builds an HTML body through one of the message
 * builder methods, and sends one request per reason group with a reason line appended. Every
 * request goes through Send, which serializes a Request object to JSON and posts it synchronously
 * with the instance's HttpClient and timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json;

using ObjectSubscription = Codice.CM.Common.ObjectSubscriptionReason;

namespace Codice.CM.Triggers
{
    internal class EmailWebTriggerClient : IWebTriggerClient
    {
        /// <summary>
        /// Keeps the HttpClient and timeout for every request this instance makes; the static
        /// helpers receive them as arguments instead of reading the fields.
        /// </summary>
        internal EmailWebTriggerClient(
            HttpClient httpClient,
            TimeSpan timeout)
        {
            mHttpClient = httpClient;
            mTimeout = timeout;
        }

        /// <summary>
        /// Returns without sending when the configuration is incomplete, and that error is logged,
        /// not thrown. Exceptions raised by Send while posting still propagate to the caller.
        /// </summary>
        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            // The uri argument is parsed as the comma-separated recipient list, while the
            // remaining settings come from plasticVariables.
            if (!TryBuildParams(
                   uri,
                   plasticVariables,
                   out Params parameters,
                   out string error))
            {
                mLog.ErrorFormat("Invalid params to run webtrigger-email. Error:{0}", error);
                return;
            }

            // A true result means the review path already sent its grouped emails, so the generic
            // message must not go out as well. A false result falls through to the generic
            // notification below.
            if (HandleReviewTriggers(
                environmentVariables,
                humanReadableMessage,
                parameters.Subject,
                parameters.TemplateName,
                parameters.SenderName,
                parameters.SenderEmail,
                parameters.ApiKey,
                mTimeout,
                mHttpClient))
            {
                return;
            }

            // The generic path HTML-encodes the trigger text and converts its line breaks and
            // backtick markup into HTML before sending it with the default subject set in
            // TryBuildParams.
            string message = FormatMessage(
                FormatWebTriggerMessage.HumanReadableMessageToString(
                    humanReadableMessage));

            Send(
                message,
                parameters.Emails,
                parameters.Subject,
                parameters.TemplateName,
                parameters.SenderName,
                parameters.SenderEmail,
                parameters.ApiKey,
                mTimeout,
                mHttpClient);
        }

        /// <summary>
        /// Posts one message addressed to every entry of emails in a single request; a null or
        /// empty list sends nothing.
        /// </summary>
        private static void Send(
            string content,
            ICollection<string> emails,
            string subject,
            string templateName,
            string senderName,
            string senderEmail,
            string apiKey,
            TimeSpan timeout,
            HttpClient httpClient)
        {
            if (emails == null || emails.Count == 0)
                return;

            string body = JsonConvert.SerializeObject(
                BuildPayload(
                    content,
                    emails,
                    subject,
                    templateName,
                    senderName,
                    senderEmail,
                    apiKey));

            // The send-template endpoint is chosen only when a template name is configured. This
            // matches BuildPayload, which in that case puts the content into a merge variable
            // instead of the html field.
            string uri = string.IsNullOrEmpty(templateName) ?
                MAILCHIMP_TRANSACTIONAL_SEND_URI : MAILCHIMP_TRANSACTIONAL_SEND_TEMPLATE_URI;

            // The token source cancels the synchronous send once timeout elapses. All three
            // disposables are released when the block exits, including when the exception below is
            // thrown.
            using (HttpRequestMessage request = BuildRequest(uri, body))
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            using (HttpResponseMessage response = httpClient.Send(request, cts.Token))
            {
                if (response.IsSuccessStatusCode)
                    return;

                // A non-success status throws with the response body as the message. A caller that
                // sends several groups in sequence therefore stops at the first failed request.
                throw new Exception(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// If setting a header or the content throws, the partly built request is disposed before
        /// the exception is rethrown, so the caller only ever owns a request that was returned.
        /// </summary>
        private static HttpRequestMessage BuildRequest(string uri, string body)
        {
            HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(uri));

            try
            {
                request.Headers.TryAddWithoutValidation("Accept", "text/plain");

                request.Content = new StringContent(body, Encoding.UTF8);
                // StringContent gives the body a text/plain type; this line replaces it so the
                // body is labelled as JSON.
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                return request;
            }
            catch
            {
                request.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns true only when review emails were sent through SendToAllGroups. It returns
        /// false, letting ExecuteTrigger send the generic message, in these cases: the action is
        /// neither mkreview nor editreview; PLASTIC_REVIEW_ID or PLASTIC_REVIEW_SUBSCRIBERS is
        /// absent; an editreview has a blank comment; or no message builder applies to the comment.
        /// </summary>
        private static bool HandleReviewTriggers(
            Dictionary<string, string> environment,
            HumanReadableMessage humanReadableMessage,
            string subject,
            string templateName,
            string senderName,
            string senderEmail,
            string apiKey,
            TimeSpan timeout,
            HttpClient httpClient)
        {
            if (humanReadableMessage.Action != EnumTriggerType.editreview &&
                humanReadableMessage.Action != EnumTriggerType.mkreview)
                return false;

            // -1 stands for a missing PLASTIC_REVIEW_ID and is checked right after.
            long reviewId = environment.TryGetValue("PLASTIC_REVIEW_ID", out string strReviewId) ?
                long.Parse(strReviewId) : -1L;

            if (reviewId == -1L)
                return false;

            environment.TryGetValue("PLASTIC_REVIEW_COMMENT", out string reviewComment);

            // An editreview with no comment text carries only a score change and falls back to the
            // generic message. A new review without a description continues with an empty comment.
            if (string.IsNullOrWhiteSpace(reviewComment))
            {
                if (humanReadableMessage.Action == EnumTriggerType.editreview)
                    return false; // review trigger with score-only comment

                // mkreview trigger without comment
                reviewComment = string.Empty;
            }

            // There is one set per reason, so a subscriber listed under two reasons receives one
            // email per reason, each with its own explanation line.
            Dictionary<ObjectSubscription, HashSet<string>> subscribers =
                new Dictionary<ObjectSubscription, HashSet<string>>
                {
                    { ObjectSubscription.Commented, new HashSet<string> { } },
                    { ObjectSubscription.Mentioned, new HashSet<string> { } },
                    { ObjectSubscription.Author   , new HashSet<string> { } },
                    { ObjectSubscription.Reviewer , new HashSet<string> { } },
                    { ObjectSubscription.Subscribed ,new HashSet<string> { } },
                };

            if (!environment.TryGetValue("PLASTIC_REVIEW_SUBSCRIBERS", out string subscribersStr))
                return false;

            // The variable holds entries such as "someone:Reviewer" separated by semicolons. The
            // part before the colon is HTML-decoded as the address, and the part after must parse
            // as an ObjectSubscriptionReason name.
            string[] subscribersData = subscribersStr.Split(';');

            foreach (string subscriberData in subscribersData)
            {
                string[] subscriberInfo = subscriberData.Split(':');

                // Entries that do not split into exactly two parts on the colon are ignored.
                if (subscriberInfo.Length != 2)
                    continue;

                string email = WebUtility.HtmlDecode(subscriberInfo[0]);

                // The user who caused the event is not notified about their own action.
                if (email == humanReadableMessage.Author)
                    continue;

                if (!Enum.TryParse(subscriberInfo[1], out ObjectSubscription subscriberReason))
                    continue;

                subscribers[subscriberReason].Add(email);
            }

            // The raw trimmed title goes into the plain-text subject, while the HTML-encoded copy
            // is what the message builders insert into the body.
            if (!environment.TryGetValue("PLASTIC_REVIEW_TITLE", out string safeReviewTitle))
                safeReviewTitle = "Untitled";

            safeReviewTitle = safeReviewTitle.Trim();

            string escapedReviewTitle = WebUtility.HtmlEncode(safeReviewTitle);

            // For repository "repo", server "srv", title "Fix" and review 42 this gives
            // "[repo@srv] Fix (CR #42)". An edit gets the subject "Re: [repo@srv] Fix (CR #42)".
            string reviewSubject = $"[{humanReadableMessage.Repository}@{humanReadableMessage.Server}] " +
                safeReviewTitle + $" (CR #{reviewId})";

            subject = humanReadableMessage.Action == EnumTriggerType.mkreview ?
                reviewSubject : "Re: " + reviewSubject;

            // The mentioned users are handed to the builders so that their names are bolded inside
            // comment text.
            ISet<string> mentioned = subscribers[ObjectSubscription.Mentioned];

            // Each builder returns a function of the reason line, so one prepared body is wrapped
            // once per recipient group with a different footer. HandleCreatedComment can return
            // null, which makes SendToAllGroups report false.
            Func<string, string> messageBuilder = humanReadableMessage.Action switch
            {
                EnumTriggerType.editreview => HandleCreatedComment(
                    environment,
                    humanReadableMessage,
                    reviewComment,
                    reviewId,
                    escapedReviewTitle,
                    mentioned),

                EnumTriggerType.mkreview => HandleCreatedReview(
                    environment,
                    humanReadableMessage,
                    reviewComment,
                    reviewId,
                    escapedReviewTitle,
                    mentioned),

                _ => null
            };

            return SendToAllGroups(
                subscribers,
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                messageBuilder,
                timeout,
                httpClient);
        }

        /// <summary>
        /// Builds the body for a newly created review: an author line with a dashboard link, the
        /// review description if there is one, and the list of requested reviewers.
        /// </summary>
        private static Func<string, string> HandleCreatedReview(
            Dictionary<string, string> environment,
            HumanReadableMessage humanReadableMessage,
            string reviewComment,
            long reviewId,
            string safeReviewTitle,
            ISet<string> mentioned)
        {
            // PLASTIC_REVIEW_REVIEWERS uses the same "name:reason;..." layout as the subscribers
            // variable. Here only the part before each colon is kept, and empty entries are
            // dropped.
            environment.TryGetValue("PLASTIC_REVIEW_REVIEWERS", out string reviewers);
            reviewers ??= string.Empty;

            string[] reviewersData = reviewers.Split(';', StringSplitOptions.RemoveEmptyEntries);
            string[] reviewersEmail = reviewersData
                .Select(reviewer => reviewer.Split(':')[0])
                .ToArray();

            (string commentValue, TimelineCommentSpec.TimelineCommentType _) =
                TimelineCommentSpec.GetCommentValueAndType(reviewComment);

            // Only the comment value is used, not its type. A review created without a description
            // gets no description section.
            string descriptionSection = !string.IsNullOrEmpty(commentValue) ?
                "<hr><p>" + GetSafeCommentText(commentValue, mentioned) + "</p>" : string.Empty;

            IEnumerable<string> reviewersElements = reviewersEmail
                .Select(reviewer => "<li>" + WebUtility.HtmlEncode(reviewer) + "</li>");

            // With no reviewers the section is omitted instead of being rendered as an empty list.
            string reviewersSection = reviewersEmail.Length != 0 ?
                "<hr><p><b>Reviewers:</b><br><ul>\r\n" + string.Join(string.Empty, reviewersElements) + "\r\n</ul></p>"
                : string.Empty;

            return reason => WrapMessage($@"<p>
    <b>@{WebUtility.HtmlEncode(humanReadableMessage.Author)}</b> created code review
    <a href=""{humanReadableMessage.DashboardLink}"">#{reviewId}</a> {safeReviewTitle}
</p>
{descriptionSection}
{reviewersSection}",
            humanReadableMessage.DashboardLink,
            humanReadableMessage.DesktopHttpLink,
            reason);
        }

        /// <summary>
        /// Produces a builder only for comments whose PLASTIC_REVIEW_COMMENT_ACTION is exactly
        /// "Created". Any other action returns null, so the review path yields to the generic
        /// message. The comment's timeline type decides which builder and wording are used.
        /// </summary>
        private static Func<string, string> HandleCreatedComment(
            Dictionary<string, string> environment,
            HumanReadableMessage humanReadableMessage,
            string reviewComment,
            long reviewId,
            string safeReviewTitle,
            ISet<string> mentioned)
        {
            if (!environment.TryGetValue("PLASTIC_REVIEW_COMMENT_ACTION", out string reviewCommentAction)
                || string.IsNullOrEmpty(reviewCommentAction) || reviewCommentAction != "Created")
                return null;

            (string commentValue, TimelineCommentSpec.TimelineCommentType commentType) =
                TimelineCommentSpec.GetCommentValueAndType(reviewComment);

            switch (commentType)
            {
                // A description comment is shown with its extracted value, with mentions bolded.
                case TimelineCommentSpec.TimelineCommentType.Description:
                    return NewDescriptionMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        GetSafeCommentText(commentValue, mentioned));

                // When the old and new titles cannot be read, NewTitleMessage gets nulls and
                // leaves out the "old to new" line.
                case TimelineCommentSpec.TimelineCommentType.RenamedTitle:
                    bool hasOldAndNewTitles = TimelineCommentSpec.TryGetRenamedTitleCommentData(
                        reviewComment,
                        out string oldTitle,
                        out string newTitle);

                    return NewTitleMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        hasOldAndNewTitles ? GetSafeCommentText($"'{oldTitle}'", mentioned) : null,
                        hasOldAndNewTitles ? GetSafeCommentText($"'{newTitle}'", mentioned) : null);

                // The requested reviewer names come from the comment data, not from
                // PLASTIC_REVIEW_REVIEWERS.
                case TimelineCommentSpec.TimelineCommentType.RequestedReviewFrom:
                    return NewReviewerMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        TimelineCommentSpec.GetRequestedReviewListFromSeidData(reviewComment));

                case TimelineCommentSpec.TimelineCommentType.ReRequestedReviewFrom:
                    return ReRequestReviewMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        TimelineCommentSpec.GetReRequestedReviewFromSeidData(reviewComment));

                case TimelineCommentSpec.TimelineCommentType.RemovedRequestedReviewFrom:
                    return RemoveReviewerMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        TimelineCommentSpec.GetRemovedRequestedReviewFromSeidData(reviewComment));

                // The three review status types share ReviewedMessage and differ only in the
                // status phrase shown in bold.
                case TimelineCommentSpec.TimelineCommentType.ReviewStatusUnderReview:
                    return ReviewedMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "under review",
                        GetSafeCommentText(commentValue, mentioned));

                case TimelineCommentSpec.TimelineCommentType.ReviewStatusReworkRequired:
                    return ReviewedMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "rework required",
                        GetSafeCommentText(commentValue, mentioned));

                case TimelineCommentSpec.TimelineCommentType.ReviewStatusReviewed:
                    return ReviewedMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "reviewed",
                        GetSafeCommentText(commentValue, mentioned));

                // Draft transitions pass a verb and a suffix, giving for example "marked the merge
                // request #12 Fix as ready for review".
                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusDraftToOpen:
                    return NewMergeRequestStatusMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "marked",
                        "as ready for review");

                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusOpenToDraft:
                    return NewMergeRequestStatusMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "moved",
                        "back to draft");

                // Both closing transitions share one wording, as do both reopening transitions
                // below; neither has a suffix.
                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusDraftToClosed:
                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusOpenToClosed:
                    return NewMergeRequestStatusMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "closed");

                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusClosedToOpen:
                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusMergedToOpen:
                    return NewMergeRequestStatusMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "reopened");

                // The changeset number is appended only when it can be read, giving for example
                // "merged the merge request #12 Fix in changeset 57".
                case TimelineCommentSpec.TimelineCommentType.MergeRequestStatusOpenToMerged:
                    bool hasChangesetId = TimelineCommentSpec
                        .TryGetMergeRequestMergeChangesetIdData(reviewComment, out long data);

                    return NewMergeRequestStatusMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        "merged",
                        hasChangesetId ? "in changeset " + data : null);

                // The destination branch name comes from the environment, not from the comment
                // text.
                case TimelineCommentSpec.TimelineCommentType.ChangedMergeRequestDestination:
                    environment.TryGetValue("PLASTIC_MERGE_REQUEST_DESTINATION", out var destinationName);
                    return NewMergeRequestDestinationMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        destinationName);

                // Any other comment type is shown as an ordinary comment, using the full raw
                // comment string instead of the extracted value.
                default:
                    return NewCommentMessage(
                        humanReadableMessage,
                        reviewId,
                        safeReviewTitle,
                        GetSafeCommentText(reviewComment, mentioned));
            }
        }

        /// <summary>
        /// HTML-encodes the text first and then wraps each occurrence of a mentioned user's string
        /// in bold tags, so the tags added here stay unencoded. For "thanks bob" with mentioned
        /// {"bob"} the result is "thanks &lt;b&gt;bob&lt;/b&gt;".
        /// </summary>
        private static string GetSafeCommentText(string commentText, ISet<string> mentioned)
        {
            string escapedComment = WebUtility.HtmlEncode(commentText);

            foreach (string user in mentioned)
            {
                escapedComment = escapedComment.Replace(
                    user, "<b>" + user + "</b>");
            }

            return escapedComment;
        }

        /// <summary>
        /// Sends to the five reason groups in a fixed order: mentioned, reviewer, author,
        /// commented, subscribed. Each group gets the body built with its own reason line. Invalid
        /// addresses are removed first, and empty groups send nothing. Returns false without
        /// sending when there is no builder.
        /// </summary>
        private static bool SendToAllGroups(
            Dictionary<ObjectSubscription, HashSet<string>> subscribers,
            string subject,
            string templateName,
            string senderName,
            string senderEmail,
            string apiKey,
            Func<string, string> messageBuilder,
            TimeSpan timeout,
            HttpClient httpClient)
        {
            if (messageBuilder == null)
                return false;

            Send(
                messageBuilder("You are receiving this email because you were mentioned in this code review."),
                FilterInvalidEmails(subscribers[ObjectSubscription.Mentioned]),
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                timeout,
                httpClient);

            Send(
                messageBuilder("You are receiving this email because you were added as a reviewer to this code review."),
                FilterInvalidEmails(subscribers[ObjectSubscription.Reviewer]),
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                timeout,
                httpClient);

            Send(
                messageBuilder("You are receiving this email because you are the author of this code review."),
                FilterInvalidEmails(subscribers[ObjectSubscription.Author]),
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                timeout,
                httpClient);

            Send(
                messageBuilder("You are receiving this email because you commented on this code review."),
                FilterInvalidEmails(subscribers[ObjectSubscription.Commented]),
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                timeout,
                httpClient);

            Send(
                messageBuilder("You are receiving this email because you subscribed to this code review."),
                FilterInvalidEmails(subscribers[ObjectSubscription.Subscribed]),
                subject,
                templateName,
                senderName,
                senderEmail,
                apiKey,
                timeout,
                httpClient);

            return true;
        }

        /// <summary>
        /// Keeps the strings that the MailAddress constructor accepts. Those for which it throws
        /// FormatException are dropped without logging.
        /// </summary>
        private static string[] FilterInvalidEmails(ICollection<string> emails)
        {
            return emails.Where(email =>
                 {
                     try
                     {
                         _ = new MailAddress(email);
                         return true;
                     }
                     catch (FormatException)
                     {
                         return false;
                     }
                 }).ToArray();
        }

        /// <summary>
        /// Splits on commas, trims, and drops blank entries, so " a , ,b" yields ["a", "b"]. No
        /// address validation happens here.
        /// </summary>
        internal static string[] GetEmailsFromPayload(string payload)
        {
            return payload
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => email.Trim())
                .Where(email => !string.IsNullOrEmpty(email))
                .ToArray();
        }

        /// <summary>
        /// Fails when the API key or the sender email is empty. The sender name falls back to
        /// DEFAULT_SENDER_NAME. The template name may stay empty, which later selects the
        /// non-template endpoint.
        /// </summary>
        private static bool TryBuildParams(
            string payload,
            Dictionary<string, string> plasticVariables,
            out Params parameters,
            out string errorMessage)
        {
            string senderName = GetParameter(
                PARAM_SENDER_NAME,
                plasticVariables);

            parameters = new Params
            {
                Emails = GetEmailsFromPayload(payload),
                ApiKey = GetParameter(PARAM_API_KEY, plasticVariables),
                SenderEmail = GetParameter(PARAM_SENDER_EMAIL, plasticVariables),
                SenderName = string.IsNullOrEmpty(senderName) ? DEFAULT_SENDER_NAME : senderName,
                TemplateName = GetParameter(PARAM_TEMPLATE_NAME, plasticVariables),
                Subject = "Unity VCS Trigger notification",
            };

            if (string.IsNullOrEmpty(parameters.ApiKey))
            {
                errorMessage = "API key was missing in the configuration.";
                return false;
            }

            if (string.IsNullOrEmpty(parameters.SenderEmail))
            {
                errorMessage = "Sender email was missing in the configuration.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds the variable key from PARAMETER_FORMAT, so "api-key" is looked up as
        /// "_private_webtrigger-email_api-key". A missing key yields an empty string, never null.
        /// </summary>
        private static string GetParameter(
            string name,
            Dictionary<string, string> plasticVariables)
        {
            string parameterName = string.Format(
                PARAMETER_FORMAT,
                PARAMS_PREFIX,
                name);

            return plasticVariables.TryGetValue(parameterName, out string value) ?
                value : string.Empty;
        }

        /// <summary>
        /// Encoding runs before the replacements, so angle brackets in the text come out as
        /// entities while the tags added below stay literal. Backticks pass through HtmlEncode
        /// unchanged, which keeps both patterns matchable. The final backtick-to-apostrophe swap
        /// must come last, or the backtick patterns would no longer find anything.
        /// </summary>
        private static string FormatMessage(string humanReadableMessage)
        {
            // Format multiline message using <br/>, avoid double line breaks and add a block for pre-formatted text
            humanReadableMessage = System.Text.RegularExpressions.Regex.Replace(
                WebUtility.HtmlEncode(humanReadableMessage).Replace("\r", "").Replace("\n", "<br />"),
                "```([^`]*)```",
                m => string.Format("<blockquote>{0}</blockquote>", m.Groups[1].Value));

            // Generate links for Plastic plastic:// links
            humanReadableMessage = System.Text.RegularExpressions.Regex.Replace(
                humanReadableMessage,
                "`(plastic://[^`]*)`",
                m => string.Format("<a href=\"{0}\">{0}</a>", m.Groups[1].Value));

            // Substitute any remaining single-quote sections (`) with single-quotes (')
            return humanReadableMessage.Replace('`', '\'');
        }

        /// <summary>
        /// Uses template mode when templateName is non-empty. In that mode the content travels as
        /// the CONTENT global merge variable and html is null, so the template receives the message
        /// only through that variable. Otherwise the content goes into html and the template fields
        /// are null.
        /// </summary>
        private static Request BuildPayload(
            string content,
            ICollection<string> emails,
            string subject,
            string templateName,
            string senderName,
            string senderEmail,
            string apiKey)
        {
            bool useTemplate = !string.IsNullOrEmpty(templateName);

            Request.MessageData.MergeVar[] mergeVars = useTemplate ? new[]
            {
                new Request.MessageData.MergeVar
                {
                    Name = "CONTENT",
                    Content = content,
                }
            } : null;

            return new Request
            {
                ApiKey = CryptoServices.GetDecryptedPassword(apiKey),
                TemplateName = useTemplate ? templateName : null,
                TemplateContent = useTemplate ? new object[] { } : null,
                Message = new Request.MessageData
                {
                    Html = useTemplate ? null : content,
                    Subject = subject,
                    FromEmail = senderEmail,
                    FromName = senderName,
                    To = BuildRecipientsList(emails),
                    PreserveRecipients = false,
                    MergeVars = useTemplate ? mergeVars : null,
                },
            };
        }

        /// <summary>
        /// Creates one recipient entry per address, in collection order, with only the email field
        /// set.
        /// </summary>
        private static Request.MessageData.Recipient[] BuildRecipientsList(ICollection<string> emails)
        {
            return emails.Select(email =>
                new Request.MessageData.Recipient
                {
                    Email = email
                }).ToArray();
        }

        /// <summary>
        /// Appends a footer with dashboard and desktop links, an unsubscribe link formed by adding
        /// "?unsubscribe=true" to the dashboard link, and the reason line after a line break.
        /// </summary>
        private static string WrapMessage(
            string message,
            string dashboardLink,
            string desktopHttpLink,
            string reason)
        {
            return $@"<p></p>
{message}
<p>
    <a href=""{dashboardLink}"">Open in Cloud Dashboard</a>, 
    <a href=""{desktopHttpLink}"">open in Desktop App</a> 
    or <a href=""{dashboardLink}?unsubscribe=true"">unsubscribe</a><br>{reason}
</p>";
        }

        /// <summary>
        /// The body builders from here on share one pattern. Escaping and string building happen
        /// once when the builder is created, and the returned function only wraps the prepared HTML
        /// with WrapMessage for each reason. The title and comment texts they receive are already
        /// encoded, so only names are encoded inside them.
        /// </summary>
        private static Func<string, string> NewCommentMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string reviewComment)
        {
            return reason =>
                WrapMessage(
$@"<p>
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> commented on code review
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>
<hr>
<p>{reviewComment}</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        private static Func<string, string> NewDescriptionMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string description)
        {
            return reason =>
                WrapMessage(
$@"<p>
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> added a description for the code review 
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>
<hr>
<p>{description}</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// The title line appears only when both old and new titles are non-null. The titles arrive
        /// already quoted and encoded, giving for example "'Old' to 'New'".
        /// </summary>
        private static Func<string, string> NewTitleMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string oldTitle,
            string newTitle)
        {
            string titleChangePart = oldTitle != null && newTitle != null ?
                $"<hr><p>{oldTitle} to {newTitle}</p>" : string.Empty;

            return reason =>
                WrapMessage(
$@"<p>
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> changed the title for the code review
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>{titleChangePart}",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// Each reviewer name is encoded, bolded, and joined with ", ", for example
        /// "&lt;b&gt;x&lt;/b&gt;, &lt;b&gt;y&lt;/b&gt;". An empty sequence leaves that slot in the
        /// sentence blank.
        /// </summary>
        private static Func<string, string> NewReviewerMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            IEnumerable<string> reviewers)
        {
            string reviewerList =
                string.Join(
                    ", ",
                    reviewers.Select(reviewer => "<b>" + WebUtility.HtmlEncode(reviewer) + "</b>"));

            return reason =>
                WrapMessage(
$@"<p>
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> requested a review from {reviewerList} in code review
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        private static Func<string, string> ReRequestReviewMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string reviewer)
        {
            return reason =>
                WrapMessage(
$@"<p> 
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> re-requested a review from <b>{WebUtility.HtmlEncode(reviewer)}</b> in code review
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        private static Func<string, string> RemoveReviewerMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string reviewer)
        {
            return reason =>
                WrapMessage(
$@"<p>
   <b>@{WebUtility.HtmlEncode(message.Author)}</b> removed the review request from <b>{WebUtility.HtmlEncode(reviewer)}</b> in code review
   <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// The status is one of the fixed phrases chosen in HandleCreatedComment. The comment
        /// section is added only for non-empty comment text.
        /// </summary>
        private static Func<string, string> ReviewedMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string status,
            string comment)
        {
            string content = !string.IsNullOrEmpty(comment) ? "<hr><p>" + comment + "</p>" : string.Empty;

            return reason =>
                WrapMessage(
$@"<p>
    <b>@{WebUtility.HtmlEncode(message.Author)}</b> marked review <b>{status}</b> on code review
    <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
</p>
{content}",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// The suffix gets a leading space when present, so closed or reopened requests end right
        /// after the title.
        /// </summary>
        private static Func<string, string> NewMergeRequestStatusMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string verb,
            string suffix = null)
        {
            string suffixPart = !string.IsNullOrEmpty(suffix) ? " " + suffix : string.Empty;

            return reason =>
                WrapMessage(
$@"<p>
    <b>@{WebUtility.HtmlEncode(message.Author)}</b> {verb} the merge request
    <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}{suffixPart}
</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// The destination name is encoded here because it comes straight from the environment
        /// variable.
        /// </summary>
        private static Func<string, string> NewMergeRequestDestinationMessage(
            HumanReadableMessage message,
            long reviewId,
            string reviewTitle,
            string newDestinationBranchName)
        {
            return reason =>
                WrapMessage(
$@"<p>
    <b>@{WebUtility.HtmlEncode(message.Author)}</b> changed the destination branch of the merge request
    <a href=""{message.DashboardLink}"">#{reviewId}</a> {reviewTitle}
    to <b>{WebUtility.HtmlEncode(newDestinationBranchName)}</b>
</p>",
                    message.DashboardLink,
                    message.DesktopHttpLink,
                    reason);
        }

        /// <summary>
        /// Holds the settings read once per trigger call by TryBuildParams. The review path builds
        /// its own subject locally and leaves Subject unchanged here.
        /// </summary>
        internal class Params
        {
            internal string ApiKey;
            internal string[] Emails;
            internal string SenderEmail;
            internal string SenderName;
            internal string TemplateName;
            internal string Subject;
        }

        /// <summary>
        /// Describes the JSON body posted to both endpoints. The property names come from the
        /// JsonProperty attributes, and with Newtonsoft's default settings null properties are
        /// written as JSON nulls.
        /// </summary>
        private class Request
        {
            [JsonProperty("key")]
            internal string ApiKey { get; set; }

            [JsonProperty("template_name")]
            internal string TemplateName { get; set; }

            [JsonProperty("template_content")]
            internal object[] TemplateContent { get; set; }

            [JsonProperty("message")]
            internal MessageData Message { get; set; }

            internal class MessageData
            {
                [JsonProperty("html")]
                internal string Html { get; set; }

                [JsonProperty("subject")]
                internal string Subject { get; set; }

                [JsonProperty("from_email")]
                internal string FromEmail { get; set; }

                [JsonProperty("from_name")]
                internal string FromName { get; set; }

                [JsonProperty("to")]
                internal Recipient[] To { get; set; }

                /// <summary>
                /// BuildPayload sets this to false for every request.
                /// </summary>
                [JsonProperty("preserve_recipients")]
                internal bool PreserveRecipients { get; set; }

                /// <summary>
                /// Filled only in template mode, with the single CONTENT variable.
                /// </summary>
                [JsonProperty("global_merge_vars")]
                internal MergeVar[] MergeVars { get; set; }

                internal class Recipient
                {
                    [JsonProperty("email")]
                    internal string Email { get; set; }
                }

                internal class MergeVar
                {
                    [JsonProperty("name")]
                    internal string Name { get; set; }

                    [JsonProperty("content")]
                    internal string Content { get; set; }
                }
            }
        }

        private readonly HttpClient mHttpClient;
        private readonly TimeSpan mTimeout;

        private const string DEFAULT_SENDER_NAME = "Unity VCS";
        /// <summary>
        /// The two endpoints differ only in the template suffix; Send picks one by whether a
        /// template name is configured.
        /// </summary>
        private const string MAILCHIMP_TRANSACTIONAL_SEND_URI = "https://mandrillapp.com/api/1.0/messages/send";
        private const string MAILCHIMP_TRANSACTIONAL_SEND_TEMPLATE_URI = "https://mandrillapp.com/api/1.0/messages/send-template";

        /// <summary>
        /// Arguments are the prefix and then the parameter name, as GetParameter passes them.
        /// </summary>
        private const string PARAMETER_FORMAT = "{0}_webtrigger-email_{1}";
        private const string PARAMS_PREFIX = "_private";
        private const string PARAM_SENDER_NAME = "sender-name";
        private const string PARAM_API_KEY = "api-key";
        private const string PARAM_SENDER_EMAIL = "sender-email";
        private const string PARAM_TEMPLATE_NAME = "template-name";

        /// <summary>
        /// The logger is shared under the TriggerProcess name; this class uses it only to report
        /// invalid configuration.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");
    }
}
