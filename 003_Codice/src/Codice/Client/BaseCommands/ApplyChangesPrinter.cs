/*
 * Formats change lists for an ICmdNotifier. PrintDependencies writes a header naming the
 * operation, then each blocked change followed by its dependent changes indented beneath it.
 * PrintChanges writes one line per change with a short code. Every line goes through
 * NotifyRawMessage as a readable message plus separate tagged fields. Paths in the readable text
 * are shown relative to the workspace root when workspace info is set. Nothing is printed when the
 * notifier is null or the list is null or empty.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.BaseCommands.WkStatus.Printers;

namespace Codice.Client.BaseCommands
{
    public class ApplyChangesPrinter
    {
        public ApplyChangesPrinter(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier)
        {
            mWkInfo = wkInfo;
            mNotifier = notifier;
        }

        public void PrintDependencies(
            IList<ChangeDependencies> dependencies,
            DependenciesOperation type)
        {
            if (mNotifier == null || dependencies == null || dependencies.Count == 0)
                return;

            PrintDependenciesDescription(type);
            PrintDependencies(dependencies);
        }

        public void PrintChanges(IList<ChangeInfo> changes)
        {
            if (mNotifier == null || changes == null || changes.Count == 0)
                return;

            foreach (var change in changes)
                PrintChange(change);
        }

        /// <summary>
        /// The localized description is filled with the operation's display name. Its raw fields
        /// are the DEPS_DESC tag, the operation short name and the message again.
        /// </summary>
        void PrintDependenciesDescription(DependenciesOperation type)
        {
            string descMessage = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DependenciesDescription),
                GetOperationString(type));

            mNotifier.NotifyRawMessage(
                descMessage, DEPENDENCIES_DESCRIPTION, GetOperationShortName(type), descMessage);
        }

        /// <summary>
        /// Maps each operation to the short name that is sent as a raw field.
        /// </summary>
        object GetOperationShortName(DependenciesOperation type)
        {
            switch (type)
            {
                case DependenciesOperation.ApplyLocalChanges:
                    return APPLY_LOCAL_CHANGES_OPERATION_SHORT_NAME;

                case DependenciesOperation.Checkin:
                    return CHECKIN_OPERATION_SHORT_NAME;

                case DependenciesOperation.Shelve:
                    return SHELVE_OPERATION_SHORT_NAME;

                case DependenciesOperation.UndoCheckout:
                    return UNDO_CHANGES_OPERATION_SHORT_NAME;

                // An unknown operation throws, so a new DependenciesOperation value needs a case
                // both here and in GetOperationString.
                default:
                    throw new System.ArgumentOutOfRangeException("type");
            }
        }

        string GetOperationString(DependenciesOperation type)
        {
            switch (type)
            {
                case DependenciesOperation.ApplyLocalChanges:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DependenciesApplyLocalChanges);

                case DependenciesOperation.Checkin:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DependenciesCheckin);

                case DependenciesOperation.Shelve:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DependenciesShelve);

                case DependenciesOperation.UndoCheckout:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DependenciesUndoChanges);

                default:
                    throw new System.ArgumentOutOfRangeException("type");
            }
        }

        void PrintDependencies(IList<ChangeDependencies> dependencies)
        {
            foreach (var dependency in dependencies)
            {
                PrintChangeWithDependencies(dependency.Change);

                foreach (var change in dependency.Dependencies)
                    PrintChangeDependency(change);
            }
        }

        /// <summary>
        /// Header line for a change that cannot be processed alone; its dependencies follow it,
        /// prefixed by DEPENDENCY_FORMAT.
        /// </summary>
        void PrintChangeWithDependencies(ChangeInfo change)
        {
            string message = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ChangeDependencies),
                GetChangeStr(change));

            NotifyMessage(change, CHANGE_WITH_DEPENDENCIES, message);
        }

        void PrintChangeDependency(ChangeInfo change)
        {
            string message = string.Format(DEPENDENCY_FORMAT, GetChangeStr(change));
            NotifyMessage(change, DEPENDENCY, message);
        }

        /// <summary>
        /// Moved changes carry extra raw fields: the similarity, formatted with 0.##%, so 0.8765
        /// gives 87.65% and 1.0 gives 100%, and the old path. Other changes carry only the type
        /// codes, the path and the directory flag. The raw fields use the full change types and
        /// unmodified paths, while the readable message uses the reduced types.
        /// </summary>
        void NotifyMessage(ChangeInfo change, string prefix, string message)
        {
            if (IsMoved(change.ChangeTypes))
            {
                mNotifier.NotifyRawMessage(message,
                    prefix,
                    WorkspaceStatusConstants.GetShortTypesStr(change.ChangeTypes),
                    change.SimilarityPerUnit.ToString("0.##%"),
                    change.OldPath,
                    change.Path,
                    change.IsDirectory);

                return;
            }

            mNotifier.NotifyRawMessage(message,
                prefix,
                WorkspaceStatusConstants.GetShortTypesStr(change.ChangeTypes),
                change.Path,
                change.IsDirectory);
        }

        /// <summary>
        /// Gives TYPES old -&gt; new for a move and TYPES path otherwise, built from the
        /// display-reduced types returned by GetRelevantTypes.
        /// </summary>
        string GetChangeStr(ChangeInfo change)
        {
            ChangeTypes relevantChangeTypes = GetRelevantTypes(change.ChangeTypes);

            if (IsMoved(relevantChangeTypes))
            {
                return string.Format("{0} {1} -> {2}",
                    WorkspaceStatusConstants.GetShortTypesStr(relevantChangeTypes),
                    GetPath(change.OldPath),
                    GetPath(change.Path));
            }

            return string.Format("{0} {1}",
                WorkspaceStatusConstants.GetShortTypesStr(relevantChangeTypes),
                GetPath(change.Path));
        }

        /// <summary>
        /// A deletion wins over a move, so an item that was moved and then deleted is never shown
        /// as moved.
        /// </summary>
        bool IsMoved(ChangeTypes types)
        {
            if (ChangeTypesOperator.ContainsAny(
                types, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
                return false;

            return ChangeTypesOperator.ContainsAny(
                types, ChangeTypes.LocallyMoved | ChangeTypes.Moved);
        }

        /// <summary>
        /// Without workspace info, paths are printed exactly as they are stored in the change.
        /// </summary>
        string GetPath(string path)
        {
            return mWkInfo == null ?
                path :
                WorkspacePath.GetWorkspaceRelativePath(mWkInfo.ClientPath, path);
        }

        /// <summary>
        /// Reduces the change types for display. If any deletion bit is set, only the deletion bits
        /// are kept; for example, Moved|Deleted becomes Deleted. Otherwise, Copied is dropped when
        /// Replaced is set, and CheckedOut is dropped when Added is set, so Added|CheckedOut
        /// becomes Added.
        /// </summary>
        ChangeTypes GetRelevantTypes(ChangeTypes types)
        {
            if (ChangeTypesOperator.ContainsAny(
                types, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                return ChangeTypesOperator.GetCommon(
                    types, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted);
            }

            ChangeTypes relevantTypes = types;
            if (ChangeTypesOperator.ContainsAny(relevantTypes, ChangeTypes.Replaced))
                relevantTypes = ChangeTypesOperator.RemoveTypes(relevantTypes, ChangeTypes.Copied);

            if (ChangeTypesOperator.AreAllSet(relevantTypes, ChangeTypes.Added))
                relevantTypes = ChangeTypesOperator.RemoveTypes(relevantTypes, ChangeTypes.CheckedOut);

            return relevantTypes;
        }

        /// <summary>
        /// The order of the checks sets the priority: LocallyDeleted comes before Private, then
        /// LocallyMoved, then Changed. Only the first match prints, with the code DE, AD, MV+CO, MV
        /// or CO. A change with none of these types prints nothing.
        /// </summary>
        void PrintChange(ChangeInfo change)
        {
            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyDeleted))
            {
                mNotifier.NotifyRawMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.NodeChangeDeleted),
                    change.Path),
                    "DE",
                    change.Path);

                return;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Private))
            {
                mNotifier.NotifyRawMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.NodeChangeAdded),
                    change.Path),
                    "AD",
                    change.Path);

                return;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyMoved))
            {
                // A similarity other than exactly 1.0 means the content changed as well as the
                // location, so the change is reported as both moved and modified.
                if (change.SimilarityPerUnit != 1.0)
                {
                    mNotifier.NotifyRawMessage(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.NodeChangeModifiedAndMoved),
                        change.OldPath,
                        change.Path),
                        "MV+CO",
                        change.OldPath,
                        change.Path);

                    return;
                }

                mNotifier.NotifyRawMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.NodeChangeMoved),
                    change.OldPath,
                    change.Path),
                    "MV",
                    change.OldPath,
                    change.Path);

                return;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Changed))
            {
                mNotifier.NotifyRawMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.NodeChangeModified),
                    change.Path),
                    "CO",
                    change.Path);
            }
        }

        /// <summary>
        /// Tags and operation short names that are sent as raw fields alongside each readable
        /// message.
        /// </summary>
        const string DEPENDENCIES_DESCRIPTION = "DEPS_DESC";
        const string CHECKIN_OPERATION_SHORT_NAME = "CI";
        const string SHELVE_OPERATION_SHORT_NAME = "SHELVE";
        const string UNDO_CHANGES_OPERATION_SHORT_NAME = "UNCO";
        const string APPLY_LOCAL_CHANGES_OPERATION_SHORT_NAME = "APP_LOCAL";
        const string CHANGE_WITH_DEPENDENCIES = "CHG_DEPS";
        const string DEPENDENCY = "DEP";
        /// <summary>
        /// Indents each dependency under the change that needs it.
        /// </summary>
        const string DEPENDENCY_FORMAT = "  {0}";

        readonly WorkspaceInfo mWkInfo;
        readonly ICmdNotifier mNotifier;
    }
}
