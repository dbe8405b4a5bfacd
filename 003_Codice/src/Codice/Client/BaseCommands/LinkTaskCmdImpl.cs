/*
 * Links task ids to changesets by storing them in a changeset attribute whose name is a prefix
 * plus "_TASK" and whose value is a semicolon-separated list. LinkTask and UnlinkTask resolve the
 * changeset spec, find or create the attribute, read its current value with a find query, merge or
 * strip ids with AttributeTaskManager, and write the value back. LinkTask can also pass the ids to
 * the configured tracker extension. GetTaskList and GetChangesetList read the same attribute in
 * both directions. All queries and writes go through a BaseCommandsImpl built in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.IssueTracker;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class LinkTaskCmdImpl : CmdImpl
    {
        public LinkTaskCmdImpl(ICmdNotifier notifier) :
            base(notifier)
        {
            // The inner command object shares this command's notifier, which is set right after
            // creation.
            mCmd = new BaseCommandsImpl();
            mCmd.SetNotifier(mCmdNotifier);
        }

        /// <summary>
        /// Returns the attribute's id, or -1 when it is absent. An ATT_NOT_FOUND error counts as
        /// absent, and any other CmException propagates. With bCreate set, an absent attribute is
        /// created through MkAttribute and its new id is returned.
        /// </summary>
        long GetAttributeId(RepositoryInfo repInfo, string attributeName, bool bCreate)
        {
            bool bFound = false;
            long attributeId = -1;

            AttributeSpec spec = new AttributeSpec();
            spec.Name = attributeName;

            try
            {
                attributeId = new SpecResolver(repInfo).
                    GetObjectIdFromSpec(spec);
                bFound = (attributeId != -1);
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "ATT_NOT_FOUND")
                {
                    bFound = false;
                }
                else
                {
                    throw;
                }
            }

            if (!bFound && bCreate)
            {
                AttributeInfo newAttrInfo = mCmd.MkAttribute(repInfo, attributeName, string.Empty);
                attributeId = newAttrInfo.Id;
            }

            return attributeId;
        }

        /// <summary>
        /// Throws when the spec is malformed or names no changeset. repInfo is set to the
        /// repository named by the spec, resolved against currentRepInfo.
        /// </summary>
        long CheckChangesetSpec(
            RepositoryInfo currentRepInfo,
            out RepositoryInfo repInfo, string changesetspec,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator sg = new SpecGenerator();

            ChangesetSpec lbSpec = sg.GenChangesetSpec(true, changesetspec, unityOrgResolver);

            if (lbSpec == null)
            {
                throw new CmClientException("INCORRECTSPEC", changesetspec);
            }

            SpecResolver sr = new SpecResolver(currentRepInfo);

            long changesetId = sr.GetObjectIdFromSpec(lbSpec);

            if (changesetId == -1)
            {
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", changesetspec);
            }

            repInfo = sr.GetRepInfo(lbSpec.repSpec);

            return changesetId;
        }

        AttributeRealizationInfo GetAttributeRealizationInfo(
            WorkspaceInfo currentWkInfo, RepositoryInfo repInfo,
            string attributeName, string changesetspec)
        {
            // Looks for this attribute type applied to the changeset and uses only the first
            // record of the first result set.
            QueryResult result = mCmd.FindQuery(currentWkInfo,
                string.Format("find attributes where " +
                    "srcobj='{0}' and type='{1}' on repository '{2}'" ,
                    changesetspec, attributeName, repInfo.GetRepSpec()),
                null, null);

            IList records = result.Result[0];

            // No record means the changeset carries no value for the attribute yet.
            if (records.Count < 1)
                return null;

            return (AttributeRealizationInfo)records[0];
        }

        void ChangeAttributeValue(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo, string attributeName,
            string changesetspec, IList tasks,
            bool bCreate, bool bAdd, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = null;

            long changesetId = CheckChangesetSpec(
                currentRepInfo, out repInfo, changesetspec, unityOrgResolver);

            // The attribute id is resolved, and created when bCreate is set, before the value is
            // read so SetAttribute gets the id.
            long attributeId = GetAttributeId(repInfo, attributeName, bCreate);

            AttributeRealizationInfo attRealInfo = GetAttributeRealizationInfo(
                currentWkInfo, repInfo, attributeName, changesetspec);

            // When removing from a changeset without a value, nothing is written.
            if (attRealInfo == null && !bAdd)
                return;

            // Adding to a changeset without a value starts from an empty list.
            string attributeValue = attRealInfo == null ? 
                string.Empty :
                attRealInfo.Value;

            if (bAdd)
                attributeValue = AttributeTaskManager.AddTask(attributeValue, tasks);
            else
                attributeValue = AttributeTaskManager.RemoveTask(attributeValue, tasks);

            mCmd.SetAttribute(repInfo, attributeId, changesetId, attributeValue);
        }

        string GetAttributeName(string attpreffix)
        {
            // For example, prefix "abc" gives "abc_TASK".
            return attpreffix + TASK_SUFFIX;
        }

        /// <summary>
        /// Builds the changeset descriptor for the tracker from the spec's number and the given
        /// repository.
        /// </summary>
        PlasticChangeset GetPlasticChangesetFromSpec(
            string changesetSpec, RepositoryInfo repInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            PlasticChangeset changeset = new PlasticChangeset();

            SpecGenerator sg = new SpecGenerator();
            ChangesetSpec csSpec = sg.GenChangesetSpec(true, changesetSpec, unityOrgResolver);

            // Only the spec's changeset number is used here, not the id resolved by
            // CheckChangesetSpec.
            changeset.Id = csSpec.csNumber;
            changeset.Repository = repInfo.Name;
            changeset.RepositoryServer = repInfo.Server;

            return changeset;
        }

        public void LinkTask(
            IGlobalConfig globalConfig,
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo,
            string changesetspec, IList tasks, string attpreffix, 
            bool updateExtension, IUnityOrgResolver unityOrgResolver)
        {
            ChangeAttributeValue(
                currentWkInfo, currentRepInfo, GetAttributeName(attpreffix), changesetspec,
                tasks, true, true, unityOrgResolver);

            // The tracker extension is told only after the attribute is written, and only if an
            // extension is configured for the workspace.
            if (updateExtension)
            {
                IssueTrackerExtension issueTracker = IssueTrackerExtensionCache.GetIssueTracker(
                    globalConfig, currentWkInfo);

                if (issueTracker.Extension == null)
                    return;

                RepositoryInfo repInfo = null;
                // Called again only to obtain the changeset's repository; the returned id is
                // dropped.
                CheckChangesetSpec(
                    currentRepInfo, out repInfo, changesetspec, unityOrgResolver);

                PlasticChangeset changeset = GetPlasticChangesetFromSpec(
                    changesetspec, repInfo, unityOrgResolver);

                List<string> taskIds = new List<string>();

                // Each entry of tasks is cast to string. The extension receives only the ids
                // passed in, not the merged attribute list.
                foreach (string taskId in tasks)
                    taskIds.Add(taskId);

                issueTracker.Extension.UpdateLinkedTasksToChangeset(
                    changeset, taskIds);
            }
        }

        public void UnlinkTask(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo,
            string changesetspec, IList tasks, string attpreffix, 
            bool updateExtension, IUnityOrgResolver unityOrgResolver)
        {
            // Unlinking passes bCreate false, so it never creates the attribute.
            ChangeAttributeValue(
                currentWkInfo, currentRepInfo, GetAttributeName(attpreffix), changesetspec,
                tasks, false, false, unityOrgResolver);
        }

        public List<string> GetTaskList(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo, string changesetspec, string attpreffix,
            IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = null;
            CheckChangesetSpec(
                currentRepInfo, out repInfo, changesetspec, unityOrgResolver);

            long attrId = GetAttributeId(
                repInfo, GetAttributeName(attpreffix), false);

            // A missing attribute yields an empty list instead of an error.
            if (attrId == -1)
                return new List<string>();

            AttributeRealizationInfo attInfo = GetAttributeRealizationInfo(
                currentWkInfo, repInfo, GetAttributeName(attpreffix), changesetspec);

            if (attInfo == null)
                return new List<string>();

            return AttributeTaskManager.GetTaskList(attInfo.Value);
        }

        public List<ChangesetInfo> GetChangesetList(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo repInfo, string taskid, string attpreffix)
        {
            List<ChangesetInfo> cslist = new List<ChangesetInfo>();

            GetAttributeId(
                repInfo, GetAttributeName(attpreffix), false);

            QueryResult result = mCmd.FindQuery(currentWkInfo,
                string.Format(
                    "find changeset where attribute='{0}' on repository '{1}'",
                    GetAttributeName(attpreffix), repInfo.Name),
                null, null);
            IList records = result.Result[0];
            if (records.Count < 1)
                return cslist;
            // Changesets carrying the attribute are indexed by id, so attribute records can be
            // mapped back to them.
            Dictionary<long, ChangesetInfo> cs = new Dictionary<long, ChangesetInfo>();
            foreach (ChangesetInfo i in records)
                cs[i.Id] = i;

            // The LIKE filter only narrows candidates by substring. ContainsTask below keeps a
            // changeset only when taskid equals a whole list entry, so task "12" does not match
            // the value "112;5".
            result = mCmd.FindQuery(currentWkInfo,
                string.Format(
                     "find attributes where type='{0}' and value like '%{1}%' on repository '{2}'",
                     GetAttributeName(attpreffix), taskid, repInfo.Name),
                null, null);
            records = result.Result[0];
            if (records.Count < 1)
                return cslist;
            foreach (AttributeRealizationInfo r in records)
            {
                long t = r.SourceObject.Id;
                Codice.CM.Common.ChangesetInfo csInfo;
                // Records whose source object is not among the changesets found above are skipped.
                if (!cs.TryGetValue(t, out csInfo))
                    continue;
                if (AttributeTaskManager.ContainsTask(r.Value, taskid))
                    cslist.Add(csInfo);
            }
            return cslist;
        }

        const string TASK_SUFFIX = "_TASK";
        IBaseCommands mCmd;
    }

    /// <summary>
    /// Edits the semicolon-separated task lists stored as attribute values. The private constructor
    /// limits the class to static use.
    /// </summary>
    internal class AttributeTaskManager
    {
        private AttributeTaskManager()
        { }

        /// <summary>
        /// Keeps the existing order and appends only ids not yet present, so "1;2" plus [2,3] gives
        /// "1;2;3". Duplicates already in attval stay.
        /// </summary>
        internal static string AddTask(string attval, IList taskids)
        {
            List<string> toString = GetTaskList(attval);

            foreach (string s in taskids)
            {
                if (!toString.Contains(s))
                    toString.Add(s);
            }

            return GetTaskString(toString);
        }

        /// <summary>
        /// List.Remove deletes only the first occurrence of each id, so "1;2;1" minus [1] gives
        /// "2;1".
        /// </summary>
        internal static string RemoveTask(string attval, IList taskids)
        {
            List<string> toString = GetTaskList(attval);

            foreach (string s in taskids)
            {
                if (toString.Contains(s))
                    toString.Remove(s);
            }

            return GetTaskString(toString);
        }

        /// <summary>
        /// Splits on ';' without trimming or dropping empty entries, so "a;;b" gives three entries
        /// with an empty one in the middle.
        /// </summary>
        internal static List<string> GetTaskList(string attval)
        {
            if (attval == null || attval == string.Empty)
                return new List<string>();

            return new List<string>(attval.Split(SEPARATOR.ToCharArray()));
        }

        internal static bool ContainsTask(string attval, string taskid)
        {
            if (attval == null || attval == string.Empty)
                return false;

            return GetTaskList(attval).Contains(taskid);
        }

        /// <summary>
        /// An empty list gives string.Empty, which GetTaskList turns back into an empty list.
        /// </summary>
        static string GetTaskString(List<string> tasks)
        {
            if (tasks == null || tasks.Count == 0)
                return string.Empty;

            return string.Join(SEPARATOR, tasks.ToArray());
        }

        const string SEPARATOR = ";";
    }
}
