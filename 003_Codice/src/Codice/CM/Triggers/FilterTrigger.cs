/*
 * Parses comma-separated trigger filter strings and tests them against a repository name, a
 * repository GUID and a project GUID. A comma escaped as "\," survives the split because it is
 * swapped for a placeholder first and restored after trimming. Each filter kind is judged on its
 * own: if the list has no filters of that kind the check passes, otherwise at least one of them
 * must match. Repository matching requires both the name check and the GUID check to pass. Name
 * filters accept a '*' at the start, at the end, or at both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Triggers
{
    public static class FilterTrigger
    {
        /// <summary>
        /// The prefixes cannot be confused with each other: "repguid:" does not start with "rep:",
        /// because its fourth character is 'g' and not ':'.
        /// </summary>
        internal const string REPOSITORY_NAME_FILTER_PREFIX = "rep:";
        internal const string REPOSITORY_GUID_FILTER_PREFIX = "repguid:";
        internal const string PROJECT_GUID_FILTER_PREFIX = "projguid:";

        private const string COMMA = ",";
        private const string ESCAPED_COMMA = "\\,";
        private const string ESCAPED_COMMA_REPLACEMENT = "_@#@_COMMA_@#@_";
        private const string REPOSITORY_WILDCARD = "*";

        /// <summary>
        /// Only "rep:" filters are considered here; GUID filters in the same string are ignored.
        /// </summary>
        public static bool FilterMatchesRepositoryName(string filterString, string repName)
        {
            List<string> filters = GetIndividualFilters(filterString);

            return AnyMatchesRepositoryName(filters, repName);
        }

        /// <summary>
        /// For example, "rep:a\,b , rep:c,," is split into ["rep:a,b", "rep:c"]; the backslash of
        /// an escaped comma is dropped. A null filterString throws.
        /// </summary>
        public static List<string> GetIndividualFilters(string filterString)
        {
            string fixedFilter = filterString.Replace(ESCAPED_COMMA, ESCAPED_COMMA_REPLACEMENT);

            string[] filters = fixedFilter.Split(new string[] { COMMA }, StringSplitOptions.RemoveEmptyEntries);
            List<string> result = new List<string>();

            foreach (string filter in filters)
            {
                // RemoveEmptyEntries only drops zero-length pieces, so whitespace-only pieces such
                // as " " have to be skipped here.
                if (filter.Trim() == string.Empty)
                    continue;

                result.Add(filter.Trim().Replace(ESCAPED_COMMA_REPLACEMENT, COMMA));
            }

            return result;
        }

        /// <summary>
        /// Each side returns true when the list has no filters of its kind, so an empty list
        /// matches every repository.
        /// </summary>
        public static bool MatchesRepositoryFilter(
            List<string> filters, string repName, Guid repositoryGuid)
        {
            return AnyMatchesRepositoryName(filters, repName) &&
                AnyMatchesRepositoryGuid(filters, repositoryGuid);
        }

        public static bool MatchesProjectFilter(
            List<string> filters, Guid projectGuid)
        {
            return AnyMatchesProjectGuid(filters, projectGuid);
        }

        public static bool IsRepositoryOrProjectFilter(string filter)
        {
            return IsRepositoryNameFilter(filter) ||
                IsRepositoryGuidFilter(filter) ||
                IsProjectGuidFilter(filter);
        }

        /// <summary>
        /// Filters are joined with a plain comma; commas inside individual filters are not escaped
        /// again.
        /// </summary>
        internal static string JoinFilters(List<string> filters)
        {
            return string.Join(COMMA, filters);
        }

        private static bool AnyMatchesRepositoryName(List<string> filters, string repName)
        {
            IEnumerable<string> repNameFilters = filters.Where(IsRepositoryNameFilter);

            // When no name filters exist, every name passes.
            return !repNameFilters.Any() ||
                repNameFilters.Any((filter) => MatchesRepositoryName(filter, repName));
        }

        /// <summary>
        /// Cases: "rep:*" matches any name; "rep:*abc" is EndsWith; "rep:*abc*" is Contains;
        /// "rep:abc*" is StartsWith; anything else must equal the name exactly. A '*' in the middle
        /// is literal, and "rep:**" reduces to Contains("") and so matches everything.
        /// </summary>
        private static bool MatchesRepositoryName(string filter, string repName)
        {
            string repNameFilter = GetRepositoryNameFromFilter(filter);

            if (repNameFilter.Equals(REPOSITORY_WILDCARD))
                return true;

            if (repNameFilter.StartsWith(REPOSITORY_WILDCARD))
            {
                repNameFilter = repNameFilter.Substring(1);

                if (repNameFilter.EndsWith(REPOSITORY_WILDCARD))
                {
                    repNameFilter = repNameFilter.Substring(0, repNameFilter.Length - 1);
                    // string.Contains is ordinal, while the StartsWith, EndsWith and Equals calls
                    // in this method compare using the current culture.
                    return repName.Contains(repNameFilter);
                }

                return repName.EndsWith(repNameFilter);
            }

            if (repNameFilter.EndsWith(REPOSITORY_WILDCARD))
            {
                repNameFilter = repNameFilter.Substring(0, repNameFilter.Length - 1);
                return repName.StartsWith(repNameFilter);
            }

            return repNameFilter.Equals(repName, StringComparison.CurrentCulture);
        }

        private static bool IsRepositoryNameFilter(string filter)
        {
            return filter.StartsWith(REPOSITORY_NAME_FILTER_PREFIX);
        }

        private static string GetRepositoryNameFromFilter(string filter)
        {
            return filter.Substring(REPOSITORY_NAME_FILTER_PREFIX.Length);
        }

        /// <summary>
        /// A GUID filter that does not parse never matches but still counts as present, so a list
        /// whose only repository GUID filters are malformed rejects every repository.
        /// </summary>
        private static bool AnyMatchesRepositoryGuid(List<string> filters, Guid repositoryGuid)
        {
            List<string> guidFilters = filters.Where(IsRepositoryGuidFilter).ToList();

            if (guidFilters.Count == 0)
                return true;

            return guidFilters.Any((filter) => MatchesRepositoryGuid(filter, repositoryGuid));
        }

        private static bool AnyMatchesProjectGuid(List<string> filters, Guid projectGuid)
        {
            List<string> guidFilters = filters.Where(IsProjectGuidFilter).ToList();

            if (guidFilters.Count == 0)
                return true;

            return guidFilters.Any((filter) => MatchesProjectGuid(filter, projectGuid));
        }

        private static bool MatchesRepositoryGuid(string filter, Guid repositoryGuid)
        {
            string guidFilter = filter.Substring(REPOSITORY_GUID_FILTER_PREFIX.Length);

            Guid guid;

            // Guid.TryParse accepts the usual formats, for example with or without hyphens or
            // braces.
            if (!Guid.TryParse(guidFilter, out guid))
                return false;

            return guid.Equals(repositoryGuid);
        }

        private static bool MatchesProjectGuid(string filter, Guid projectGuid)
        {
            // Project GUID filters follow the same rules as repository GUID filters, including
            // malformed values that count as present but never match.
            string guidFilter = filter.Substring(PROJECT_GUID_FILTER_PREFIX.Length);

            Guid guid;

            if (!Guid.TryParse(guidFilter, out guid))
                return false;

            return guid.Equals(projectGuid);
        }

        private static bool IsRepositoryGuidFilter(string filter)
        {
            return filter.StartsWith(REPOSITORY_GUID_FILTER_PREFIX);
        }

        private static bool IsProjectGuidFilter(string filter)
        {
            return filter.StartsWith(PROJECT_GUID_FILTER_PREFIX);
        }
    }
}
