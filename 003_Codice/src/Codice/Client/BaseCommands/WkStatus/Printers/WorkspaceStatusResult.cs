/*
 * Holds the data the workspace status printer reads, plus the codes used for short change types.
 * WorkspaceStatusOutput is filled through setters or its public fields, which all start as null or
 * false; the printer skips blocks whose data stays null. WorkspaceStatus pairs a repository spec
 * with a changeset number and writes a display form of the spec to XML. WorkspaceConfiguration
 * carries the working type, prefix, object and repository. WorkspaceStatusConstants maps
 * change-type flags to two-letter codes joined by plus signs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public class WorkspaceStatusOutput
    {
        public IList<WorkspaceStatus> WorkspaceStatusList = null;
        public WorkspaceConfiguration WorkspaceConfiguration = null;
        public WorkspaceStatusResult StatusResult = null;
        public IList<Changelist.ChangeList> ChangeLists = null;
        public ChangesMergesSearcher ChangesMergeSearcher = null;

        public bool PrintStatusAndChanges = false;
        public bool PrintHeadOnly = false;
        public WorkspaceStatus HeadWorkspaceStatus = null;
        public IDictionary<MountPoint, IList<PendingMergeLink>> PendingMergeLinks = null;
        public IList<string> ConflictMarkersFiles = null;

        /// <summary>
        /// Expects a flat list of pairs: a repository spec at each even index and a boxed long
        /// changeset right after it, so [specA, 5L, specB, 9L] gives two entries. An empty list
        /// leaves WorkspaceStatusList null rather than empty. An odd count throws on the last read,
        /// and a value that is not a long fails the unboxing cast.
        /// </summary>
        public void SetWorkspaceStatus(IList status)
        {
            if (status.Count == 0)
                return;

            WorkspaceStatusList = new List<WorkspaceStatus>();

            for (int i = 0; i < status.Count; i += 2)
            {
                WorkspaceStatus currentStatus = new WorkspaceStatus();
                // An entry that is not a RepositorySpec becomes a null RepSpec through the as cast
                // instead of throwing.
                currentStatus.RepSpec = status[i] as RepositorySpec;
                currentStatus.Changeset = (long)status[i + 1];
                WorkspaceStatusList.Add(currentStatus);
            }
        }

        public void SetHeadWorkspaceStatus(RepositorySpec repSpec, long changeset)
        {
            HeadWorkspaceStatus = new WorkspaceStatus();
            HeadWorkspaceStatus.RepSpec = repSpec;
            HeadWorkspaceStatus.Changeset = changeset;
        }

        public void SetWorkspaceConfiguration(
            string workingType,
            string specPrefix,
            string workingObject,
            string repository)
        {
            WorkspaceConfiguration = new WorkspaceConfiguration();
            WorkspaceConfiguration.WorkingType = workingType;
            WorkspaceConfiguration.SpecPrefix = specPrefix;
            WorkspaceConfiguration.WorkingObject = workingObject;
            WorkspaceConfiguration.Repository = repository;
        }

        public void SetStatusResult(WorkspaceStatusResult result)
        {
            StatusResult = result;
        }

        public void SetChangeLists(IList<Changelist.ChangeList> changeLists)
        {
            ChangeLists = changeLists;
        }

        public void SetChangesMergesSearcher(ChangesMergesSearcher changesMergesSearcher)
        {
            ChangesMergeSearcher = changesMergesSearcher;
        }

        public void SetPendingMergeLinks(
            IDictionary<MountPoint, IList<PendingMergeLink>> pendingMergeLinks)
        {
            PendingMergeLinks = pendingMergeLinks;
        }

        public void SetConflictMarkersFiles(IList<string> conflictMarkersFiles)
        {
            ConflictMarkersFiles = conflictMarkersFiles;
        }

        public bool HasStatusResultChanges()
        {
            // True only when a result with at least one change is present; a null at either level
            // counts as no changes.
            return StatusResult != null &&
                StatusResult.Changes != null &&
                StatusResult.Changes.Count != 0;
        }
    }

    [Serializable]
    public class WorkspaceStatus
    {
        /// <summary>
        /// The raw spec is left out of the XML; serialization goes through RepSpecForDisplay
        /// instead.
        /// </summary>
        [XmlIgnore]
        public RepositorySpec RepSpec;

        /// <summary>
        /// The getter builds a new spec with the same name and the server in display form, and a
        /// null spec gives null. The setter stores the value as given, without that conversion.
        /// </summary>
        [XmlElement(Order = 1, ElementName = "RepSpec")]
        public RepositorySpec RepSpecForDisplay
        {
            get
            {
                return RepSpec == null
                    ? null
                    : RepositorySpec.BuildFromNameAndResolvedServer(
                        RepSpec.Name,
                        ResolveServer.ToDisplayString(RepSpec.Server));
            }
            set
            {
                RepSpec = value;
            }
        }

        [XmlElement(Order = 2)]
        public long Changeset;
    }

    public class WorkspaceConfiguration
    {
        public string WorkingType;
        public string SpecPrefix;
        public string WorkingObject;
        public string Repository;
    }

    public class WorkspaceStatusConstants
    {
        /// <summary>
        /// Splits the joined short string back into codes. With no known flags it returns the
        /// single unknown code.
        /// </summary>
        public static string[] GetShortTypesArray(ChangeTypes types)
        {
            string strShort = GetShortTypesStr(types);
            return strShort.Split(TYPES_SEPARATOR);
        }

        /// <summary>
        /// Checks each flag in a fixed order and appends its code plus a separator, so the output
        /// follows the order of these checks rather than the flag values. For example, Added
        /// together with Changed gives AD+CH once the trailing plus is trimmed. If no flag matches,
        /// the result is --.
        /// </summary>
        public static string GetShortTypesStr(ChangeTypes types)
        {
            string strShort = string.Empty;

            if (types.AreAllSet(ChangeTypes.Private))
            {
                strShort += PRIVATE_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Added))
            {
                strShort += ADDED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Deleted))
            {
                strShort += DELETED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.LocallyDeleted))
            {
                strShort += LOCALDELETED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.CheckedOut))
            {
                strShort += CO_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Changed))
            {
                strShort += CHANGED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Copied))
            {
                strShort += COPIED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Replaced))
            {
                strShort += REPLACED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.LocallyMoved))
            {
                strShort += LOCALMOVED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Moved))
            {
                strShort += MOVED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Ignored))
            {
                strShort += IGNORED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.DirWithChanges))
            {
                strShort += DIR_WITH_CHANGES_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.Cloaked))
            {
                strShort += CLOAKED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (types.AreAllSet(ChangeTypes.HiddenChanged))
            {
                strShort += HIDDEN_CHANGED_SHORT_NAME + TYPES_SEPARATOR;
            }

            if (strShort == string.Empty)
                return UNKNOWN_SHORT_NAME;

            return strShort.TrimEnd(TYPES_SEPARATOR);
        }

        public const string STATUS_PREFIX = "STATUS";
        public const string CONFLICT_MARKERS_PREFIX = "CONFLICT_MARKERS";

        public const string NO_MERGES = "NO_MERGES";
        public const string MEGES_SEPARATOR = "+";

        public const string ADDED_SHORT_NAME = "AD";
        public const string CHANGED_SHORT_NAME = "CH";
        public const string CO_SHORT_NAME = "CO";
        public const string COPIED_SHORT_NAME = "CP";
        public const string DELETED_SHORT_NAME = "DE";
        public const string LOCALDELETED_SHORT_NAME = "LD";
        public const string LOCALMOVED_SHORT_NAME = "LM";
        public const string MOVED_SHORT_NAME = "MV";
        public const string PRIVATE_SHORT_NAME = "PR";
        public const string REPLACED_SHORT_NAME = "RP";
        public const string IGNORED_SHORT_NAME = "IG";
        public const string UNKNOWN_SHORT_NAME = "--";
        public const string DIR_WITH_CHANGES_SHORT_NAME = "DC";
        public const string CLOAKED_SHORT_NAME = "CL";
        public const string HIDDEN_CHANGED_SHORT_NAME = "HC";

        /// <summary>
        /// Joins the moved and checked-out codes with a plus, giving MV+CO.
        /// </summary>
        public const string MOVED_PLUS_CHANGED = MOVED_SHORT_NAME + "+" + CO_SHORT_NAME;
        /// <summary>
        /// The same plus character is used to join, trim and split the short type strings.
        /// </summary>
        public const char TYPES_SEPARATOR = '+';
    }
}
