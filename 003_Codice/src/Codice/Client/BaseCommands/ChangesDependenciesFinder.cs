/*
 * Finds, for each selected change, the other pending changes it depends on, using the matching
 * rules of an IChangesDependenciesChecker. Candidates are the changes the checker allows that are
 * not among the selection. Each selected change then starts a breadth-first walk in which every
 * matched candidate is collected once, and candidates the checker allows indirect dependencies for
 * are walked in turn. Only selected changes with at least one dependency appear in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangesDependenciesFinder
    {
        public ChangesDependenciesFinder(IChangesDependenciesChecker checker)
        {
            mChecker = checker;
        }


        public List<ChangeDependencies> GetSelectedChangesDependencies(
            List<ChangeInfo> selectedChanges, List<ChangeInfo> allChanges)
        {
            List<ChangeInfo> dependenciesCandidates = GetDependenciesCandidates(
                selectedChanges, allChanges);

            return GetDependencies(selectedChanges, dependenciesCandidates);
        }

        public List<ChangeDependencies> GetDependencies(
            List<ChangeInfo> changes, List<ChangeInfo> dependenciesCandidates)
        {
            // Null or empty input gives null rather than an empty list; with input, the returned
            // list can still be empty when no change has dependencies.
            if (changes == null || changes.Count == 0 ||
                dependenciesCandidates == null || dependenciesCandidates.Count == 0)
            {
                return null;
            }

            List<ChangeDependencies> dependencies = new List<ChangeDependencies>();

            foreach (ChangeInfo change in changes)
            {
                List<ChangeInfo> changeDependencies = GetDependencies(
                    change, dependenciesCandidates);

                if (changeDependencies == null || changeDependencies.Count == 0)
                {
                    continue;
                }

                ChangeDependencies newDependency = new ChangeDependencies();

                newDependency.Change = change;
                newDependency.Dependencies = changeDependencies;

                dependencies.Add(newDependency);
            }

            return dependencies;
        }

        List<ChangeInfo> GetDependencies(
            ChangeInfo change, IList<ChangeInfo> dependenciesCandidates)
        {
            List<ChangeInfo> dependencies = new List<ChangeInfo>();

            // This is a breadth-first queue; checkedChanges and the queue check keep any change
            // from being walked twice, so cycles of matches still end.
            Queue<ChangeInfo> toCheckChanges = new Queue<ChangeInfo>();
            toCheckChanges.Enqueue(change);

            List<ChangeInfo> checkedChanges = new List<ChangeInfo>();

            while (toCheckChanges.Count > 0)
            {
                ChangeInfo changeToCheck = toCheckChanges.Dequeue();

                // A change the checker rejects contributes nothing; for the start change this
                // gives an empty result.
                if (!mChecker.AllowsDependencies(changeToCheck))
                {
                    continue;
                }

                checkedChanges.Add(changeToCheck);

                foreach (ChangeInfo candidate in dependenciesCandidates)
                {
                    if (!mChecker.IsDependency(changeToCheck, candidate))
                    {
                        continue;
                    }

                    // Duplicates are found with List.Contains, so a candidate matched from several
                    // walked changes is listed only once.
                    if (dependencies.Contains(candidate))
                    {
                        continue;
                    }

                    dependencies.Add(candidate);

                    // Example with ApplyLocalChangesDependenciesChecker: deleting /a matches a
                    // candidate moved from /a/b. Being a move, that candidate is walked, so
                    // changes depending on it are collected too, while a plain edit is collected
                    // but not walked.
                    if (!mChecker.AllowsIndirectDependencies(candidate))
                    {
                        continue;
                    }

                    if (checkedChanges.Contains(candidate) ||
                        toCheckChanges.Contains(candidate))
                    {
                        continue;
                    }

                    toCheckChanges.Enqueue(candidate);
                }
            }

            return dependencies;
        }

        List<ChangeInfo> GetDependenciesCandidates(
            List<ChangeInfo> selectedChanges, List<ChangeInfo> allChanges)
        {
            List<ChangeInfo> dependenciesCandidates = new List<ChangeInfo>();

            foreach (ChangeInfo candidate in allChanges)
            {
                // Candidates the checker rejects are dropped here, before any walk starts.
                if (!mChecker.AllowsDependencies(candidate))
                {
                    continue;
                }

                // Selected changes are excluded so that a selection never reports its own members
                // as dependencies.
                if (IsSelected(candidate, selectedChanges))
                {
                    continue;
                }

                dependenciesCandidates.Add(candidate);
            }

            return dependenciesCandidates;
        }

        static bool IsSelected(ChangeInfo candidate, List<ChangeInfo> selectedChanges)
        {
            foreach (ChangeInfo currentChange in selectedChanges)
            {
                // The same object counts as selected. A separate ChangeInfo with equal types and
                // the same path also counts, and for moves the old paths must match as well.
                if (object.ReferenceEquals(candidate, currentChange))
                    return true;

                if (!ChangeTypesOperator.AreEquals(
                        candidate.ChangeTypes, currentChange.ChangeTypes))
                {
                    continue;
                }

                if (!Codice.Client.Common.PathHelper.IsSamePath(candidate.Path, currentChange.Path))
                {
                    continue;
                }

                if (!ChangeTypesOperator.ContainsAny(
                    candidate.ChangeTypes, ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return true;
                }

                if (Codice.Client.Common.PathHelper.IsSamePath(candidate.OldPath, currentChange.OldPath))
                    return true;
            }

            return false;
        }

        IChangesDependenciesChecker mChecker;
    }
}
