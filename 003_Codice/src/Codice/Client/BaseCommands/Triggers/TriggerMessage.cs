/*
 * Builds the HumanReadableMessage objects that describe client operations to triggers: updates,
 * checkins, checkouts, selector changes and workspace creation. Each builder fills in the action
 * type, the author and whether the message is for the before or the after event, plus the data
 * that operation carries. Repository-based messages get their server text from
 * GetPrettyServerName, which builds a repository spec from the name and server and formats the
 * server from it. GenerateChangesetLink and ConcatCommentIfNotEmpty are helpers for links and
 * comment text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.BaseCommands.Triggers
{
    internal static class TriggerMessage
    {
        /// <summary>
        /// The before-update message has IsAfterAction false and no item name, while ForAfterUpdate
        /// adds the workspace name as ItemName.
        /// </summary>
        internal static HumanReadableMessage
            ForBeforeUpdate(RepositoryInfo repInfo, string path, long srcCsetId, long dstCsetId, string user)
        {
            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.update,
                Author = user,
                Changeset = srcCsetId,
                DestinationChangeset = dstCsetId,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = false
            };
        }

        internal static HumanReadableMessage ForAfterUpdate(
            RepositoryInfo repInfo, string path, long srcCsetId, long dstCsetId, string user, string workspaceName)
        {
            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.update,
                Author = user,
                Changeset = srcCsetId,
                DestinationChangeset = dstCsetId,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = true,
                ItemName = workspaceName
            };
        }

        internal static HumanReadableMessage ForCheckIn(
            EnumTriggerEventType eventtype, string comment, long createdChangesetId, RepositoryInfo repInfo,
            string user, string branchName)
        {
            // IsAfterAction is true only for the after event, and a created changeset id of -1
            // gets an empty link instead of one from GenerateChangesetLink.
            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.clientcheckin,
                Author = user,
                Comment = comment,
                Changeset = createdChangesetId,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = createdChangesetId != -1 ?
                    GenerateChangesetLink(repInfo.Server, repInfo.Name, createdChangesetId) : string.Empty,
                Branch = branchName
            };
        }

        internal static HumanReadableMessage ForCheckOut(
            EnumTriggerEventType eventtype,
            string comment,
            IList<string> paths,
            RepositorySpec repSpec,
            string user)
        {
            // The checked-out paths are joined one per line into ItemName; no changeset is set.
            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.clientcheckout,
                Author = user,
                Comment = comment,
                Repository = repSpec.Name,
                ItemName = string.Join(Environment.NewLine, paths.Cast<string>().ToArray()),
                Server = GetPrettyServerName(repSpec.Server, repSpec.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after
            };
        }

        internal static HumanReadableMessage ForSetSelector(
            EnumTriggerEventType eventtype,
            string selector,
            string user)
        {
            // The name of the first parsed selector is used; if parsing fails or gives no
            // selectors, the exception is caught and the raw selector string is used instead.
            string selectorName = string.Empty;
            try
            {
                WorkspaceSelector workspaceSelector = SelectorManager.ParseSelector(selector);
                selectorName = workspaceSelector.Selectors[0].name;
            }
            catch (Exception)
            {
                selectorName = selector;
            }

            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.setselector,
                Author = user,
                ItemName = selectorName,
                IsAfterAction = eventtype == EnumTriggerEventType.after
            };
        }

        internal static HumanReadableMessage ForCreateWorkspace(
            EnumTriggerEventType eventtype,
            WorkspaceInfo wkInfo,
            string user,
            string repName,
            string server)
        {
            // An empty repository name gives the server exactly as passed; otherwise the text is
            // the repository name, "@", and the formatted server.
            string serverInfo = repName == string.Empty ? server :
                string.Format("{0}@{1}", repName, GetPrettyServerName(server, repName));

            // The workspace's client path travels in Comment and its name in ItemName.
            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.mkworkspace,
                Author = user,
                Comment = wkInfo.ClientPath,
                Repository = repName,
                ItemName = wkInfo.Name,
                Server = serverInfo,
                IsAfterAction = eventtype == EnumTriggerEventType.after
            };
        }

        /// <summary>
        /// Fills the same fields as ForCreateWorkspace, with the same mkworkspace action.
        /// </summary>
        internal static HumanReadableMessage ForCreateDynamicWorkspace(
            EnumTriggerEventType eventType,
            WorkspaceInfo wkInfo,
            string user,
            string repName,
            string server)
        {
            string serverInfo = repName == string.Empty ? server :
                string.Format("{0}@{1}", repName, GetPrettyServerName(server, repName));

            return new HumanReadableMessage()
            {
                Action = EnumTriggerType.mkworkspace,
                Author = user,
                Comment = wkInfo.ClientPath,
                Repository = repName,
                ItemName = wkInfo.Name,
                Server = serverInfo,
                IsAfterAction = eventType == EnumTriggerEventType.after
            };
        }

        internal static string GetPrettyServerName(string serverName, string repoName)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(repoName, serverName);
            return Codice.Client.Common.GetServer.FromRepositorySpec(repSpec);
        }

        internal static string ConcatCommentIfNotEmpty(string pattern, string comment)
        {
            // At this point, server patterns are in possession of a parsed message where LineBreaks shouldn't have
            // any troubles on being used as a split by comma value. Therefore, we can safely use LineBreaks as a
            // comment delimiter for comments in order to avoid the encoding/decoding messy cases.
            if (string.IsNullOrEmpty(comment))
                return pattern;

            // Example: pattern P and comment C give P, newline, three backticks, newline, C,
            // newline, three backticks; a null or empty comment returns the pattern unchanged.
            return string.Format("{0}{1}```{1}{2}{1}```", pattern, System.Environment.NewLine, comment);
        }

        internal static string GenerateChangesetLink(string serverName, string repoName, long changesetId)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(repoName, serverName);
            // Only the changeset id is set on the info given to the link builder, with null as its
            // second argument.
            ChangesetInfo csetInfo = new ChangesetInfo() { ChangesetId = changesetId };
            return Codice.Client.Common.GetDiffPlasticLink.From(repSpec, null, csetInfo);
        }
    }
}
