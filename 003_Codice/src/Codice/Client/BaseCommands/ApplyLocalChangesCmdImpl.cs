/*
 * Applies a selected set of local workspace changes, such as private items, local deletions,
 * edits, local moves and ignored items, for a list of paths. ApplyLocalChanges first narrows the
 * requested change types. CalculateChanges then collects candidate changes, either per path or
 * from a full workspace status that it splits into selected changes and dependency candidates. A
 * checker chosen by the operation type finds dependencies, which either stop the run or are merged
 * into the selection. ApplyChanges then hands the selection to LocalChangesApplier in a mode
 * picked from the option flags. The caller's options object is modified along the way.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ApplyLocalChangesCmdImpl : CmdImpl
    {
        /// <summary>
        /// Threshold for the per-path fast lookup: 9 paths with only Changed requested are queried
        /// one by one, while 10 paths fall through to a full workspace status.
        /// </summary>
        public const int CHANGED_PATHS_LIMIT_FOR_FULL_WK_SEARCH = 10;

        public ApplyLocalChangesCmdImpl(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier)
            : base(notifier)
        {
            // Workspace used both for the status queries and by the applier.
            mWkInfo = wkInfo;
        }

        public ApplyLocalChangesResult ApplyLocalChanges(
            List<string> paths,
            ApplyLocalChangesOptions options)
        {
            // None is a sentinel that GetWorkspaceChanges replaces with defaults derived from
            // options.TypesToApply.
            return ApplyLocalChanges(
                paths,
                WorkspaceStatusOptions.None,
                options);
        }

        public ApplyLocalChangesResult ApplyLocalChanges(
            List<string> paths,
            WorkspaceStatusOptions statusOptions,
            ApplyLocalChangesOptions options)
        {
            // Null or empty input yields a result whose fields are all null, not empty lists.
            if (paths == null || paths.Count == 0)
                return new ApplyLocalChangesResult();

            // Keeps only the types shared with these five and writes them back into the caller's
            // options, so the caller sees the narrowed value afterwards.
            options.TypesToApply = ChangeTypesOperator.GetCommon(
                options.TypesToApply,
                ChangeTypes.Private | ChangeTypes.LocallyDeleted |
                ChangeTypes.Changed | ChangeTypes.LocallyMoved |
                ChangeTypes.Ignored);

            if (ChangeTypesOperator.IsEmpty(options.TypesToApply))
                return new ApplyLocalChangesResult();

            List<ChangeInfo> selectedChanges;
            List<ChangeInfo> dependenciesCandidates;
            // On the fast path dependenciesCandidates comes back null and is passed on as null.
            CalculateChanges(
                paths, statusOptions, options,
                out selectedChanges, out dependenciesCandidates);

            if (selectedChanges == null || selectedChanges.Count == 0)
                return new ApplyLocalChangesResult();

            List<ChangeDependencies> dependencies =
                GetDependencies(
                    selectedChanges, dependenciesCandidates, options);

            // When dependencies exist but were not requested, nothing is applied and the result
            // carries only Dependencies, so callers must check that field.
            if (!HandleDependencies(selectedChanges, dependencies, options))
            {
                ApplyLocalChangesResult result = new ApplyLocalChangesResult();
                result.Dependencies = dependencies;
                return result;
            }

            // selectedChanges may now also hold the dependency changes that HandleDependencies
            // merged in.
            return ApplyChanges(selectedChanges, options);
        }

        /// <summary>
        /// Appends each applied path that no entry of paths already contains, modifying paths in
        /// place; for example, with paths holding /wk/src, /wk/src/a.cs is skipped and
        /// /wk/doc/b.txt is added.
        /// </summary>
        internal void AddNotIncludedPaths(
            IList<string> appliedPaths,
            IList<string> paths)
        {
            if (appliedPaths == null)
                return;

            foreach (string appliedPath in appliedPaths)
            {
                if (IsContainedOnPaths(appliedPath, paths))
                    continue;

                paths.Add(appliedPath);
            }
        }

        /// <summary>
        /// Also callable with changes computed elsewhere, so it repeats the type narrowing and
        /// empty checks instead of relying on ApplyLocalChanges.
        /// </summary>
        public ApplyLocalChangesResult ApplyChanges(
            List<ChangeInfo> selectedChanges,
            ApplyLocalChangesOptions options)
        {
            if (selectedChanges == null || selectedChanges.Count == 0)
                return new ApplyLocalChangesResult();

            options.TypesToApply = ChangeTypesOperator.GetCommon(
                options.TypesToApply,
                ChangeTypes.Private | ChangeTypes.LocallyDeleted |
                ChangeTypes.Changed | ChangeTypes.LocallyMoved |
                ChangeTypes.Ignored);

            if (ChangeTypesOperator.IsEmpty(options.TypesToApply))
                return new ApplyLocalChangesResult();

            LocalChangesApplierMode applierMode = GetApplierMode(options);

            LocalChangesApplier applier =
                new LocalChangesApplier(mWkInfo, applierMode);

            LocalChangesApplierResult result = applier.ApplyLocalChanges(
                selectedChanges, options.TypesToApply, false);

            ApplyLocalChangesResult applyChangesResult =
                new ApplyLocalChangesResult();

            // AppliedPaths comes from the applier, while AppliedChanges is the input list as
            // given, not filtered by what was actually applied.
            applyChangesResult.AppliedPaths = result.PendingChangesPaths;
            applyChangesResult.SkippedLocks = result.SkippedLocks;
            applyChangesResult.IgnoredErrors = result.IgnoredErrors;
            applyChangesResult.AppliedChanges = selectedChanges;

            return applyChangesResult;
        }

        /// <summary>
        /// Only one mode is chosen, in this precedence; with both bIgnoreFailedCOs and
        /// bIgnoreFailedLocks set, the result is IgnoreFailedCOs.
        /// </summary>
        static LocalChangesApplierMode GetApplierMode(
            ApplyLocalChangesOptions options)
        {
            if (options.bTmpChangesToUndo)
                return LocalChangesApplierMode.TmChangesToUndo;

            if (options.bIgnoreFailedCOs)
                return LocalChangesApplierMode.IgnoreFailedCOs;

            if (options.bIgnoreFailedLocks)
                return LocalChangesApplierMode.IgnoreFailedLocks;

            return LocalChangesApplierMode.Standard;
        }

        /// <summary>
        /// Returns false only when dependencies exist and bIncludeDependencies is off. Otherwise it
        /// adds every dependency change to selectedChanges in place, skipping those that
        /// List.Contains already finds there, so shared dependencies are not added twice.
        /// </summary>
        bool HandleDependencies(
            IList<ChangeInfo> selectedChanges,
            IList<ChangeDependencies> dependencies,
            ApplyLocalChangesOptions options)
        {
            if (dependencies == null || dependencies.Count == 0)
                return true;

            if (!options.bIncludeDependencies)
                return false;

            foreach (ChangeDependencies dependency in dependencies)
            {
                foreach (ChangeInfo change in dependency.Dependencies)
                {
                    if (selectedChanges.Contains(change))
                        continue;

                    selectedChanges.Add(change);
                }
            }
            return true;
        }

        List<ChangeDependencies> GetDependencies(
            List<ChangeInfo> selectedChanges,
            List<ChangeInfo> dependenciesCandidates,
            ApplyLocalChangesOptions options)
        {
            // The checker, and so the rules for what counts as a dependency, depends on
            // options.Operation.
            ChangesDependenciesFinder dependenciesFinder =
                new ChangesDependenciesFinder(
                    GetDependenciesChecker(options.Operation));

            return dependenciesFinder.GetDependencies(
                selectedChanges, dependenciesCandidates);
        }

        IChangesDependenciesChecker GetDependenciesChecker(
            DependenciesOperation type)
        {
            switch (type)
            {
                case DependenciesOperation.ApplyLocalChanges:
                    return new ApplyLocalChangesDependenciesChecker();
                case DependenciesOperation.Checkin:
                case DependenciesOperation.Shelve:
                    return new CheckinChangesDependenciesChecker();
                case DependenciesOperation.UndoCheckout:
                    return new UndoChangesDependenciesChecker();
            }

            // Any operation value outside the four handled cases throws here.
            throw new NotSupportedException();
        }

        void CalculateChanges(
            List<string> paths,
            WorkspaceStatusOptions statusOptions,
            ApplyLocalChangesOptions options,
            out List<ChangeInfo> selectedChanges,
            out List<ChangeInfo> dependenciesCandidates)
        {
            // Fast path: when ContainsOther does not report types besides Changed and there are
            // fewer paths than the limit, only the given paths are queried and there are no
            // dependency candidates.
            if (!ChangeTypesOperator.ContainsOther(
                (options.TypesToApply), ChangeTypes.Changed) &&
                paths.Count < CHANGED_PATHS_LIMIT_FOR_FULL_WK_SEARCH)
            {
                dependenciesCandidates = null;
                selectedChanges =
                    GetChangedChangesOneByOne(
                        paths,
                        options.bProcessSymlinks);
                return;
            }

            List<ChangeInfo> workspaceChanges =
                GetWorkspaceChanges(
                    statusOptions, options);

            // The workspace root is passed so that a request for the whole workspace can skip
            // per-path containment checks.
            ClassifyChanges(
                mWkInfo.ClientPath,
                workspaceChanges, paths, options.TypesToApply,
                out selectedChanges,
                out dependenciesCandidates);
        }

        /// <summary>
        /// A change is selected when it has any allowed type and lies under a requested path. Every
        /// other change, including a disallowed type inside the paths, becomes a dependency
        /// candidate.
        /// </summary>
        static void ClassifyChanges(
            string wkPath,
            List<ChangeInfo> changes,
            IList<string> paths,
            ChangeTypes allowedTypes,
            out List<ChangeInfo> selectedChanges,
            out List<ChangeInfo> dependenciesCandidates)
        {
            selectedChanges = new List<ChangeInfo>();
            dependenciesCandidates = new List<ChangeInfo>();

            if (changes == null || changes.Count == 0)
                return;

            // Only a single path equal to the workspace root counts; the root plus another path
            // still goes through IsContainedOnPaths.
            bool isWorkspacePath = paths.Count == 1 &&
                Common.PathHelper.IsSamePath(paths[0], wkPath);

            foreach (ChangeInfo change in changes)
            {
                if (ChangeTypesOperator.ContainsAny(
                    change.ChangeTypes, allowedTypes) &&
                    (isWorkspacePath || IsContainedOnPaths(change.Path, paths)))
                {
                    selectedChanges.Add(change);
                    continue;
                }

                dependenciesCandidates.Add(change);
            }
        }

        static bool IsContainedOnPaths(
            string appliedPath,
            IList<string> paths)
        {
            foreach (string path in paths)
            {
                if (Common.PathHelper.IsContainedOn(appliedPath, path))
                    return true;
            }

            return false;
        }

        List<ChangeInfo> GetWorkspaceChanges(
            WorkspaceStatusOptions statusOptions,
            ApplyLocalChangesOptions options)
        {
            WorkspaceStatusCmdImpl statusCommand =
                new WorkspaceStatusCmdImpl(
                    mCmdNotifier);

            // Defaults apply only when the caller passed None: FindChanged always, plus privates,
            // local deletions and local moves when ContainsOther reports other types.
            // Caller-supplied options are kept apart from the flags added below.
            if (statusOptions == WorkspaceStatusOptions.None)
            {
                statusOptions = WorkspaceStatusOptions.FindChanged;
                if (ChangeTypesOperator.ContainsOther(
                    options.TypesToApply, ChangeTypes.Changed))
                {
                    statusOptions |=
                        WorkspaceStatusOptions.FindPrivates |
                        WorkspaceStatusOptions.FindLocallyDeleted |
                        WorkspaceStatusOptions.CalculateLocalMoves;
                }
            }

            if (options.bProcessSymlinks)
                statusOptions |= WorkspaceStatusOptions.ProcessSymlinks;

            // Added unconditionally, whether the options were defaulted or supplied.
            statusOptions |= WorkspaceStatusOptions.SkipCheckIsCheckedoutChanged;

            WorkspaceStatusResult statusResult = statusCommand.GetChanges(
                mWkInfo,
                statusOptions,
                options.MatchingOptions);

            return statusResult.Changes;
        }

        /// <summary>
        /// Queries only the given paths, recursing fully under each, skipping items not on disk and
        /// using default move matching rather than options.MatchingOptions.
        /// </summary>
        List<ChangeInfo> GetChangedChangesOneByOne(
            IList<string> paths,
            bool processSymlinks)
        {
            WorkspaceStatusCmdImpl statusCommand =
                new WorkspaceStatusCmdImpl(
                    mCmdNotifier);

            WorkspaceStatusOptions statusOptions =
                WorkspaceStatusOptions.FindChanged |
                WorkspaceStatusOptions.SkipNotOnDisk |
                WorkspaceStatusOptions.SkipCheckIsCheckedoutChanged;

            if (processSymlinks)
                statusOptions |= WorkspaceStatusOptions.ProcessSymlinks;

            WorkspaceStatusResult statusResult = statusCommand.GetChanges(
                mWkInfo,
                paths,
                statusOptions,
                new MovedMatchingOptions(),
                SearchChanges.RecursionDepth.Infinity);

            return statusResult.Changes;
        }

        WorkspaceInfo mWkInfo;
    }
}
