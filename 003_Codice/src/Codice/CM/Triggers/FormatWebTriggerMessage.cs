/*
 * Builds human-readable text for trigger events from a HumanReadableMessage and a table of
 * per-event templates keyed by EnumTriggerType. HumanReadableMessageToString puts together the
 * title from GetTitle, an optional link line, and the description from GetDescription. Templates
 * are string.Format patterns: {0} is "New" or "Next", {1} the item name in backticks, {2} the
 * branch in backticks or empty, and {3} the repository in backticks or empty. The title then gets
 * a created, edited or deleted suffix and, for attributes, the object the attribute is on. An
 * event type that is missing from the table produces an empty title.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    internal static class FormatWebTriggerMessage
    {
        /// <summary>
        /// int.MaxValue turns off truncation of the title. Actions that happened already use "New"
        /// and also add the link line; pending ones use "Next".
        /// </summary>
        public static string HumanReadableMessageToString(HumanReadableMessage humanReadableMessage)
        {
            string message = GetTitle(
                humanReadableMessage,
                humanReadableMessage.IsAfterAction ? NEW : NEXT,
                int.MaxValue);

            message += Environment.NewLine;

            if (humanReadableMessage.IsAfterAction && !string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                message += humanReadableMessage.PlasticLink;
                message += Environment.NewLine;
            }

            // For an event type missing from the table the result is just a newline, plus the link
            // line if there is one, with no description.
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails details))
                return message;

            message += GetDescription(humanReadableMessage, details);

            return message;
        }

        public static string GetTitle(
            HumanReadableMessage humanReadableMessage, string newOrNextKey, int maxSize)
        {
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails details))
                return string.Empty;

            // For example, a checkin after the action on branch "main" gives "{0} checkin to {2}"
            // -> "New checkin to `main`". An empty branch leaves "New checkin to " with a trailing
            // space, and template indexes a pattern does not use are ignored.
            string message = string.Format(
                details.Message,
                newOrNextKey,
                $"`{humanReadableMessage.ItemName}`",
                !string.IsNullOrEmpty(humanReadableMessage.Branch) ? $"`{humanReadableMessage.Branch}`" : string.Empty,
                !string.IsNullOrEmpty(humanReadableMessage.Repository) ? $"`{humanReadableMessage.Repository}`" : string.Empty);

            // The flags are checked one by one, so mkbranch on "dev" becomes "New branch `dev`
            // created".
            if (details.IsCreated)
                message = $"{message} created";
            if (details.IsEdited)
                message = $"{message} edited";
            if (details.IsDeleted)
                message = $"{message} deleted";

            // Each target is added only when present. Changeset 0 counts as present; any negative
            // value leaves the changeset out.
            if (humanReadableMessage.IsAttribute)
            {
                if (!string.IsNullOrEmpty(humanReadableMessage.Branch))
                    message += string.Format(" on branch `{0}`", humanReadableMessage.Branch);
                if (humanReadableMessage.Changeset >= 0)
                    message += string.Format(" on changeset `{0}`", humanReadableMessage.Changeset);
                if (!string.IsNullOrEmpty(humanReadableMessage.Label))
                    message += string.Format(" on label `{0}`", humanReadableMessage.Label);
            }

            return TruncateHumanReadableMessage(message, maxSize);
        }

        /// <summary>
        /// Precedence: a check-in section wins, giving for example "`42` fixed build"; otherwise
        /// deleted events get no description; all others get the comment itself, which may be null.
        /// </summary>
        public static string GetDescription(HumanReadableMessage humanReadableMessage, TriggersMessageDetails message)
        {
            var description = string.Empty;

            if (message.NeedsCheckinSection)
            {
                description = $"`{humanReadableMessage.Changeset}` {humanReadableMessage.Comment}";

                return description;
            }

            if (message.IsDeleted)
            {
                return description;
            }

            description = humanReadableMessage.Comment;

            return description;
        }

        /// <summary>
        /// Null becomes an empty string and text within maxSize is returned as is. Text that ends
        /// with a ``` code fence keeps maxSize - 20 chars followed by a newline, "..." and a
        /// newline with a closing fence, so the block stays closed. A maxSize below 20 makes that
        /// Substring throw.
        /// </summary>
        internal static string TruncateHumanReadableMessage(string humanReadableMessage, int maxSize)
        {
            if (humanReadableMessage is null)
                return string.Empty;

            if (humanReadableMessage.Length <= maxSize)
                return humanReadableMessage;

            if (humanReadableMessage.EndsWith("```"))
            {
                return $"{humanReadableMessage.Substring(0, maxSize - 20)}{Environment.NewLine}...{Environment.NewLine}```";
            }

            // A plain cut at maxSize chars with no marker.
            return humanReadableMessage.Substring(0, maxSize);
        }

        private const string NEW = "New";
        private const string NEXT = "Next";

        /// <summary>
        /// The table is public and mutable, and both HumanReadableMessageToString and GetTitle look
        /// an action up in it.
        /// </summary>
        public static readonly Dictionary<EnumTriggerType, TriggersMessageDetails> MessageDetailsList = new Dictionary<EnumTriggerType, TriggersMessageDetails>
        {
            { EnumTriggerType.add, new TriggersMessageDetails { Message = "{0} checkin and data upload to {2}" } },
            { EnumTriggerType.chattvalue, new TriggersMessageDetails { Message = "Attribute {1} modified" } },
            { EnumTriggerType.checkin, new TriggersMessageDetails { Message = "{0} checkin to {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.clientcheckin, new TriggersMessageDetails { Message = "{0} client-side checkin to {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.clientcheckout, new TriggersMessageDetails { Message = "Item {1} is checked out" } },
            { EnumTriggerType.merge, new TriggersMessageDetails { Message = "{1} merged with {2}", NeedsCheckinSection = true } },
            { EnumTriggerType.mkatt, new TriggersMessageDetails { Message = "{0} attribute {1}", IsCreated = true } },
            { EnumTriggerType.mkbranch, new TriggersMessageDetails { Message = "{0} branch {2}", IsCreated = true } },
            { EnumTriggerType.mklabel, new TriggersMessageDetails { Message = "{0} label {1}", NeedsCheckinSection = true, IsCreated = true } },
            { EnumTriggerType.mkrep, new TriggersMessageDetails { Message = "{0} repository {1}", IsCreated = true } },
            { EnumTriggerType.mkreview, new TriggersMessageDetails { Message = "{0} code review {1}", IsCreated = true } },
            { EnumTriggerType.mkworkspace, new TriggersMessageDetails { Message = "{0} workspace {1}", NeedsCheckinSection = true, IsCreated = true } },
            { EnumTriggerType.replicationread, new TriggersMessageDetails { Message = "Replication read operation on {3}" } },
            { EnumTriggerType.replicationwrite, new TriggersMessageDetails { Message = "Replication write operation on {3}" } },
            { EnumTriggerType.editreview, new TriggersMessageDetails { Message = "Review {1}", IsEdited = true } },
            { EnumTriggerType.rmattribute, new TriggersMessageDetails { Message = "Attribute {1}", IsDeleted = true } },
            { EnumTriggerType.rmbranch, new TriggersMessageDetails { Message = "Branch {2}", IsDeleted = true } },
            { EnumTriggerType.rmchangeset, new TriggersMessageDetails { Message = "Changeset in {2}", IsDeleted = true } },
            { EnumTriggerType.rmlabel, new TriggersMessageDetails { Message = "Label {1}", IsDeleted = true } },
            { EnumTriggerType.rmrep, new TriggersMessageDetails { Message = "Repository {1}", IsDeleted = true } },
            { EnumTriggerType.security, new TriggersMessageDetails { Message = "Permissions have been modified in repository {3}" } },
            { EnumTriggerType.setselector, new TriggersMessageDetails { Message = "Selector from workspace {1} changed" } },
            { EnumTriggerType.update, new TriggersMessageDetails { Message = "Workspace {1} updated" } },
        };
    }

    /// <summary>
    /// Per-event formatting settings: Message is the title template, the three Is* flags each add a
    /// suffix to the title, and NeedsCheckinSection makes the description start with the changeset.
    /// </summary>
    public class TriggersMessageDetails
    {
        public string Message { get; set; }
        public bool NeedsCheckinSection { get; set; }
        public bool IsCreated { get; set; }
        public bool IsEdited { get; set; }
        public bool IsDeleted { get; set; }
    }
}
