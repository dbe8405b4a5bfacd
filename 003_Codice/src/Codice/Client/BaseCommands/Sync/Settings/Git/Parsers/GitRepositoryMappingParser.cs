/*
 * Converts strings of the form "gitUrl -> repSpec [writable:bool] [relativeserver:bool]" into
 * GitRepositoryMapping objects. Each string is split at the arrow. The left side becomes the git
 * Repository. The first whitespace-separated token on the right is parsed as a RepositorySpec
 * against the default server, and the remaining tokens are scanned for flag prefixes. Malformed
 * entries throw, and so does a git URL repeated within the same input list. SubmoduleParser calls
 * this with one-line lists, so that duplicate check only spans a single call's values.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    public static class GitRepositoryMappingParser
    {
        /// <summary>
        /// The duplicate check runs against entries already accepted in this call before adding.
        /// For example, values ["a -&gt; r1", "a -&gt; r2"] throw "The git repository a is already
        /// defined."
        /// </summary>
        public static List<GitRepositoryMapping> GetRepositoryMappings(
            List<string> values,
            string defaultServer)
        {
            List<GitRepositoryMapping> result = new List<GitRepositoryMapping>();
            foreach (string value in values)
            {
                GitRepositoryMapping repMapping = GetRepositoryMapping(value, defaultServer);

                string errorMessage;
                if (IsAlreadyDefined(repMapping, result, out errorMessage))
                    throw new Exception(errorMessage);

                result.Add(repMapping);
            }

            return result;
        }

        /// <summary>
        /// Requires the arrow after position 0, so a line starting with "-&gt;" is not treated as a
        /// mapping and SubmoduleParser goes on to try it as an ignore entry.
        /// </summary>
        internal static bool IsRepositoryMapping(string value)
        {
            return value.IndexOf(SEPARATOR) > 0;
        }

        static GitRepositoryMapping GetRepositoryMapping(string value, string defaultServer)
        {
            // Empty pieces are removed, so exactly one arrow with text on both sides is needed. "a
            // -> b -> c" gives 3 pieces and throws. "u -> " gives ["u ", " "], which passes here
            // but fails the token check below.
            string[] pieces = value.Split(new string[] { SEPARATOR },
                StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length != 2)
                throw new Exception(
                    string.Format("Invalid specification for the repository mapping: {0}",
                        value));

            GitRepositoryMapping result = new GitRepositoryMapping();
            // The git side is trimmed, so "u -> r" stores URL "u".
            result.GitRepository = new Repository(pieces[0].Trim());

            // The right side is split on tabs and spaces. For example, " r writable:true
            // relativeserver:false" gives ["r", "writable:true", "relativeserver:false"], where
            // the first token is the spec and the rest are flags.
            string[] plasticPieces = pieces[1].Split(new char[] { '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            if (plasticPieces.Length == 0)
                throw new Exception(
                    string.Format("Invalid specification for the plastic repository mapping: {0}",
                        value));

            // A spec without a server is completed with defaultServer.
            result.PlasticRepository = RepositorySpecGenerator.Parse(false,
                plasticPieces[0].Trim(), defaultServer, null);

            // The return value is ignored. A missing or unparsable flag leaves the field false, so
            // mappings default to not writable and not relative-server.
            TryGetPlasticRepositoryFieldValue(plasticPieces, WRITABLE_PREFIX,
                out result.bIsWritable);

            TryGetPlasticRepositoryFieldValue(plasticPieces, RELATIVE_SERVER_PREFIX,
                out result.bIsRelativeServer);
            return result;
        }

        /// <summary>
        /// Only the first field starting with the prefix is used, and the prefix match is
        /// case-sensitive. The value itself goes to bool.TryParse, which accepts "true" in any
        /// letter case. "writable: true" splits into "writable:" and "true", so the value is empty
        /// and the method returns false.
        /// </summary>
        static bool TryGetPlasticRepositoryFieldValue(
            string[] fields,
            string prefix,
            out bool result)
        {
            result = false;
            foreach (string field in fields) 
            {
                if (!field.StartsWith(prefix))
                    continue;

                string val = field.Substring(prefix.Length).Trim();
                if (string.IsNullOrEmpty(val))
                    return false;

                // A failed parse sets result to false, so an invalid value such as "writable:yes"
                // behaves like an absent flag.
                return bool.TryParse(val, out result);
            }

            return false;
        }

        /// <summary>
        /// Compares git URLs with ordinal, case-sensitive equality, so "U" and "u" count as
        /// different repositories.
        /// </summary>
        static bool IsAlreadyDefined(
            GitRepositoryMapping mapping,
            List<GitRepositoryMapping> result,
            out string errorMessage)
        {
            foreach (GitRepositoryMapping repMapping in result)
            {
                if (repMapping.GitRepository.Url.Equals(mapping.GitRepository.Url))
                {
                    errorMessage = string.Format(
                        @"The git repository {0} is already defined.",
                        mapping.GitRepository.Url);

                    return true;
                }
            }

            errorMessage = null;
            return false;
        }

        const string SEPARATOR = @"->";

        const string WRITABLE_PREFIX = @"writable:";
        const string RELATIVE_SERVER_PREFIX = @"relativeserver:";
    }
}
