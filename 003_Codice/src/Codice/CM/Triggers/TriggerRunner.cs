/*
 * Runs a list of triggers for one operation, deciding from each trigger's filter whether it runs
 * and with which input lines. The server and client entry points differ only in fail-on-missing,
 * timeout and RunBy. FilterTrigger splits a filter into wildcard patterns, and the project and
 * repository patterns must match. The remaining patterns are tried first against the block's
 * TriggerFilter value and then against each input line.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    public static class TriggerRunner
    {
        public enum RunBy
        {
            Server,
            Client,
            CloudServer,
            CloudServerWithRegularTriggers
        }

        public static void ExecuteServerSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            int timeoutMilliseconds,
            RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // Server-side runs pass true for fail-on-missing along with the caller's timeout and
            // RunBy.
            ExecuteTriggers(eventType, triggers, block, true, timeoutMilliseconds,
                runBy, getWebTriggerClient, humanReadableMessage);
        }

        public static void ExecuteClientSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // Client-side runs pass false for fail-on-missing, -1 as the timeout and RunBy.Client.
            ExecuteTriggers(eventType, triggers, block, false, -1, RunBy.Client,
                getWebTriggerClient, humanReadableMessage);
        }

        static void ExecuteTriggers(
            EnumTriggerEventType eventtype,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            bool bFailOnMissing,
            int timeoutMilliseconds,
            RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // Triggers run in array order, and an exception from one stops the rest.
            foreach (TriggerInfo trigger in triggers)
            {
                // Each trigger gets its own copy of the input so that narrowing it leaves the next
                // trigger's list intact; the variable dictionaries, by contrast, are the same
                // shared instances.
                List<string> input = new List<string>(block.Input);

                if (!FilterInput(trigger.Filter, input, block.TriggerFilter, 
                    block.ProjectGuid, block.RepositoryName, block.RepositoryGuid))
                {
                    continue;
                }

                TriggerProcess.ExecuteTrigger(eventtype, trigger,
                    block.RawInput,
                    input, block.Variables, block.TriggerVariables, 
                    bFailOnMissing, timeoutMilliseconds, runBy, getWebTriggerClient, humanReadableMessage);
            }
        }

        static bool FilterInput(
            string filterString,
            List<string> inputList,
            string fieldToFilter,
            Guid projectGuid,
            string repositoryName,
            Guid repositoryGuid)
        {
            if (string.IsNullOrEmpty(filterString))
                return true;

            List<string> filters = FilterTrigger.GetIndividualFilters(filterString);

            if (!FilterTrigger.MatchesProjectFilter(
                    filters, projectGuid))
                return false;

            if (!FilterTrigger.MatchesRepositoryFilter(
                    filters, repositoryName, repositoryGuid))
                return false;

            // A match on the block's TriggerFilter value, or having no non-repository/project
            // patterns at all, runs the trigger with every input line.
            if (MatchesAnyNonRepositoryOrProjectFilter(filters, fieldToFilter))
                return true;

            return RemoveMatchingInputs(filters, inputList);
        }

        static bool RemoveMatchingInputs(
            List<string> filters,
            List<string> input)
        {
            // With an empty input there is nothing to match, so the trigger is skipped.
            if (input.Count == 0)
                return false;

            List<string> newInput = new List<string>();

            foreach (string item in input)
            {
                if (!MatchesAnyNonRepositoryOrProjectFilter(filters, item))
                    continue;

                newInput.Add(item);
            }

            bool areAllInputFiltered = newInput.Count > 0;

            if (!areAllInputFiltered)
                return false;

            input.Clear();
            input.AddRange(newInput);

            return true;
        }

        static bool MatchesAnyNonRepositoryOrProjectFilter(
            List<string> filters, string input)
        {
            // With only repository/project patterns, every value counts as a match.
            if (!HasNonRepositoryOrProjectFilter(filters))
                return true;

            foreach (string filter in filters)
            {
                if (FilterTrigger.IsRepositoryOrProjectFilter(filter))
                    continue;

                if (FilterMatches(filter, input))
                    return true;
            }

            return false;
        }

        static bool HasNonRepositoryOrProjectFilter(List<string> filters)
        {
            foreach (string filter in filters)
            {
                if (FilterTrigger.IsRepositoryOrProjectFilter(filter))
                    continue;

                return true;
            }

            return false;
        }

        static bool FilterMatches(string filter, string input)
        {
            if (filter == null ||
                filter == string.Empty ||
                input == null ||
                input == string.Empty)
                return false;

            return RegExMatch.Match(input, filter);
        }

        static class RegExMatch
        {
            internal static bool Match(string input, string pattern)
            {
                return Regex.IsMatch(input, ToRegEx(pattern));
            }

            internal static string ToRegEx(string input)
            {
                return Regex.Escape(input)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".");
            }
        }
    }
}
