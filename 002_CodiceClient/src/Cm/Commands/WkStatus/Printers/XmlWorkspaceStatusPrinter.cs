/*
 * Turns a workspace status result into XML by building a serializable object graph and handing it
 * to XmlOutputSerializer with the configured output settings. Without changelists the root is an
 * XmlStatusOutput holding one flat list of changes. With changelists it is an
 * XmlChangeListStatusOutput holding each changelist's name, description and changes. In both cases
 * the shared base part gets the workspace statuses and the configuration name. Changes go through
 * the same grouping as the console printer and are then flattened, so the XML keeps group order
 * but not group boundaries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Changelist;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands.WkStatus.Printers
{
    internal class XmlWorkspaceStatusPrinter : IWorkspaceStatusPrinter
    {
        public XmlWorkspaceStatusPrinter(
            string wkPath,
            XmlOutputConfig xmlConfig,
            WorkspaceStatusPrinterParams printerParams)
        {
            mWkPath = wkPath;
            mXmlConfig = xmlConfig;
            mPrinterParams = printerParams;
        }

        public void PrintOutput(WorkspaceStatusOutput output)
        {
            XmlBaseStatusOutput xmlStatusOutput = BuildObjectToSerialize(output);

            XmlOutputSerializer.Serialize(
                mXmlConfig,
                xmlStatusOutput);
        }

        XmlBaseStatusOutput BuildObjectToSerialize(WorkspaceStatusOutput output)
        {
            XmlBaseStatusOutput xmlStatusOutput = null;

            // Changelists decide the shape: a non-empty changelist list replaces the flat change
            // list entirely.
            if (output.ChangeLists == null || output.ChangeLists.Count == 0)
                xmlStatusOutput = BuildStatusOutput(output);
            else
                xmlStatusOutput = BuildChangeListStatusOutput(output);

            // Filled after the derived object is chosen, since both shapes share these base
            // fields.
            FillBaseStatusOutput(xmlStatusOutput, output);

            return xmlStatusOutput;
        }

        XmlBaseStatusOutput BuildStatusOutput(WorkspaceStatusOutput output)
        {
            XmlStatusOutput xmlStatusOutput = new XmlStatusOutput();

            // Changes stays null when there is nothing to list, so the serializer writes no
            // Changes element.
            if (!output.HasStatusResultChanges())
                return xmlStatusOutput;

            // Must be created before AddChanges, which appends to it.
            xmlStatusOutput.Changes = new List<StatusChangeInfo>();

            IList<StatusChangeInfo> changes = GetPrintableChanges(
                output.StatusResult.Changes,
                output.ChangesMergeSearcher,
                mWkPath,
                mPrinterParams);

            xmlStatusOutput.AddChanges(changes);

            return xmlStatusOutput;
        }

        XmlBaseStatusOutput BuildChangeListStatusOutput(WorkspaceStatusOutput output)
        {
            XmlChangeListStatusOutput xmlChangeLists = new XmlChangeListStatusOutput();
            if (output.ChangeLists == null || output.ChangeLists.Count == 0)
                return xmlChangeLists;

            xmlChangeLists.ChangeLists = new List<XmlChangeList>();

            foreach (ChangeList changeList in output.ChangeLists)
            {
                // Changelists without info are skipped, since the name and description come from
                // it.
                if (changeList == null || changeList.ChangeListInfo == null)
                    continue;

                XmlChangeList xmlChangeList = GetXmlChangelist(
                    changeList,
                    output.ChangesMergeSearcher);

                xmlChangeLists.ChangeLists.Add(xmlChangeList);
            }

            return xmlChangeLists;
        }

        XmlChangeList GetXmlChangelist(ChangeList changeList, ChangesMergesSearcher mergeSearcher)
        {
            XmlChangeList clList = new XmlChangeList();
            clList.Name = changeList.ChangeListInfo.Name;
            clList.Description = changeList.ChangeListInfo.Description;
            clList.Changes = new List<StatusChangeInfo>();
            clList.AddChanges(GetPrintableChanges(
                changeList.Changes,
                mergeSearcher,
                mWkPath,
                mPrinterParams));
            return clList;
        }

        void FillBaseStatusOutput(XmlBaseStatusOutput statusOutput, WorkspaceStatusOutput output)
        {
            // Statuses are copied into a fresh list; a null source leaves the field null and the
            // element is omitted.
            if (output.WorkspaceStatusList != null)
            {
                statusOutput.WorkspaceStatuses = new List<WorkspaceStatus>();
                foreach (WorkspaceStatus status in output.WorkspaceStatusList)
                {
                    statusOutput.WorkspaceStatuses.Add(status);
                }
            }

            if (output.WorkspaceConfiguration != null)
            {
                statusOutput.WkConfigType = output.WorkspaceConfiguration.WorkingType;
                // The name is written as object@repository, e.g. working object "/main" with
                // repository display "repo" gives "/main@repo".
                statusOutput.WkConfigName = string.Format("{0}@{1}", output.WorkspaceConfiguration.WorkingObject,
                    GetSelectorRepositoryForDisplay.FromSelectorName(output.WorkspaceConfiguration.Repository));
            }
        }

        static List<StatusChangeInfo> GetPrintableChanges(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergeSearcher,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams)
        {
            // Concatenates each non-empty group's converted changes in group order; a group whose
            // conversion yields nothing adds nothing.
            List<StatusChangeInfo> statusChangeInfoList = new List<StatusChangeInfo>();

            List<IPrintablePendingChangesGroup> printableChGroupList =
                    CreatePendingChangesGroupsFromListOfChanges.Create(
                        changes);

            foreach (IPrintablePendingChangesGroup printableChGroup in printableChGroupList)
            {
                if (printableChGroup.IsEmpty())
                    continue;

                statusChangeInfoList.AddRange(
                    StatusChangeInfoFromChangeInfos.GetList(
                        wkPath,
                        printableChGroup.GetChanges(),
                        printerParams,
                        mergeSearcher,
                        printableChGroup.GetAllowedChangeTypesInThisGroup()));
            }

            return statusChangeInfoList;
        }

        string mWkPath;
        XmlOutputConfig mXmlConfig;
        WorkspaceStatusPrinterParams mPrinterParams;
    }

    /// <summary>
    /// XmlInclude lets the serializer handle the WorkspaceStatus items held in the base class list.
    /// </summary>
    [XmlInclude(typeof(WorkspaceStatus))]
    public abstract class XmlBaseStatusOutput
    {
        /// <summary>
        /// Serialized as a WorkspaceStatus element holding one Status element per entry.
        /// </summary>
        [XmlArray("WorkspaceStatus"), XmlArrayItem("Status", typeof(WorkspaceStatus))]
        public List<WorkspaceStatus> WorkspaceStatuses;
        public string WkConfigType;
        public string WkConfigName;
    }

    [Serializable]
    [XmlType(TypeName = "StatusOutput"), XmlInclude(typeof(StatusChangeInfo))]
    public class XmlStatusOutput : XmlBaseStatusOutput
    {
        [XmlArray("Changes"), XmlArrayItem("Change", typeof(StatusChangeInfo))]
        public List<StatusChangeInfo> Changes;

        internal void AddChanges(IList<StatusChangeInfo> chGroupList)
        {
            foreach (StatusChangeInfo chInfo in chGroupList)
            {
                Changes.Add(chInfo);
            }
        }
    }

    [Serializable]
    [XmlType(TypeName = "StatusOutput")]
    public class XmlChangeListStatusOutput : XmlBaseStatusOutput
    {
        /// <summary>
        /// Written as a Changelists element with one Changelist element per entry.
        /// </summary>
        [XmlArray("Changelists"), XmlArrayItem("Changelist", typeof(XmlChangeList))]
        public List<XmlChangeList> ChangeLists;
    }

    [Serializable]
    [XmlType(TypeName = "Changelist")]
    public class XmlChangeList
    {
        public string Name;
        public string Description;
        [XmlArray("Changes"), XmlArrayItem("Change", typeof(StatusChangeInfo))]
        public List<StatusChangeInfo> Changes;

        /// <summary>
        /// Requires Changes to be created first, as GetXmlChangelist does.
        /// </summary>
        internal void AddChanges(IList<StatusChangeInfo> chGroupList)
        {
            foreach (StatusChangeInfo chInfo in chGroupList)
            {
                Changes.Add(chInfo);
            }
        }
    }
}
