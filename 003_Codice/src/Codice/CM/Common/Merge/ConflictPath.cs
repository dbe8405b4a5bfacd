/*
 * Builds replacement names for paths that collide during a merge, and recognizes and strips the
 * prefixes it adds. GetNotUsedPath asks a checker supplied by the caller whether a path is taken.
 * While it is, it rewrites only the last segment with a growing prefix: "(name_conflict)_" on the
 * first try, then "(name_conflict(1))_", "(name_conflict(2))_" and so on. Each candidate removes
 * the previous try's prefix before adding the next, so prefixes never pile up. The regex that
 * strips them is built once and kept in a static field.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Merge
{
    public class ConflictPath
    {
        public const string FIRST_PATH_IN_USE_PREFFIX = "(name_conflict)_";
        public const string OTHER_PATH_IN_USE_PREFFIX_FORMAT = "(name_conflict({0}))_";

        public interface ICheckPathInUse
        {
            bool IsPathInUse(string path);
            string GetPathSeparator();
        }

        /// <summary>
        /// The counter starts at 0, so for "dir/a.txt" the candidates are
        /// "dir/(name_conflict)_a.txt", then "dir/(name_conflict(1))_a.txt", and so on until the
        /// checker reports one free. A path that is already free comes back unchanged.
        /// </summary>
        public static string GetNotUsedPath(
            string path,
            ICheckPathInUse checker)
        {
            Int32 counter = 0;

            while (checker.IsPathInUse(path))
            {
                path = GetNewPathCandidateNotUsed(
                    path,
                    checker.GetPathSeparator(),
                    counter++);
            }
            return path;
        }

        public static string GetCleanName(string name)
        {
            return GetPathInUsePreffixRegex().Replace(name, string.Empty);
        }

        public static bool IsFirstPathInUse(string name)
        {
            return name.StartsWith(FIRST_PATH_IN_USE_PREFFIX);
        }

        /// <summary>
        /// Plain names rank -1 and the first prefix ranks 0. So an unprefixed candidate counts as
        /// smaller than any prefixed name, and "(name_conflict)_x" is smaller than
        /// "(name_conflict(1))_x".
        /// </summary>
        public static bool IsSmallerPathInUse(
            string nameInUse,
            string nameInUseCandidate)
        {
            return GetPathInUseNumber(nameInUseCandidate)
                    < GetPathInUseNumber(nameInUse);
        }

        /// <summary>
        /// Turns the prefix into a rank: 0 for the first prefix and N for "(name_conflict(N))_" at
        /// the start of the name. It gives -1 when neither matches or when N overflows Int32.
        /// </summary>
        static int GetPathInUseNumber(string nameInUseCandidate)
        {
            if (nameInUseCandidate.StartsWith(FIRST_PATH_IN_USE_PREFFIX))
                return 0;

            // The format's parentheses are escaped and its "{0}" is replaced by a named digit
            // group.
            Match match = Regex.Match(nameInUseCandidate,
                string.Format("^" +
                OTHER_PATH_IN_USE_PREFFIX_FORMAT.Replace(
                "(", "\\(").Replace(")", "\\)"),
                "(?<prefix>[0-9]+)"));

            if (!match.Success)
                return -1;

            Int32 result;

            if (!Int32.TryParse(match.Groups["prefix"].Value, out result))
                return -1;

            return result;
        }

        public static string GetNewPathCandidateNotUsed(
            string path, int count)
        {
            return GetNewPathCandidateNotUsed(path, "/", count);
        }

        /// <summary>
        /// The pattern is built from the two prefix constants, with their parentheses escaped and
        /// "{0}" turned into "\d+". Replace in GetCleanName removes every match.
        /// </summary>
        static Regex GetPathInUsePreffixRegex()
        {
            if (mPathInUsePreffixRegex == null)
            {
                mPathInUsePreffixRegex = new Regex(
                    string.Format("^({0})|({1})",
                        FIRST_PATH_IN_USE_PREFFIX.Replace("(", "\\(").Replace(")", "\\)"),
                        OTHER_PATH_IN_USE_PREFFIX_FORMAT.Replace(
                            "(", "\\(").Replace(")", "\\)").Replace("{0}", "\\d+")),
                    RegexOptions.Multiline);
            }
            return mPathInUsePreffixRegex;
        }

        /// <summary>
        /// A path without the separator is renamed whole. Otherwise only its last segment is
        /// renamed, and the parent is joined back unchanged.
        /// </summary>
        static string GetNewPathCandidateNotUsed(
            string path, string separator, int count)
        {
            if (path.IndexOf(separator) == -1)
            {
                return DoGetName(path, count);
            }

            string parent = MergePathOperations.GetParent(path, separator);
            string name = GetName(path, separator, count);

            return MergePathOperations.CombinePath(parent, name, separator);
        }

        static string GetName(
            string path, string separator, int count)
        {
            string name = MergePathOperations.GetName(path, separator);

            return DoGetName(name, count);
        }

        /// <summary>
        /// With count 2 on "(name_conflict(1))_a.txt", the count-1 prefix is removed and
        /// "(name_conflict(2))_a.txt" is returned. A name that lacks the previous prefix just gets
        /// the new one prepended.
        /// </summary>
        static string DoGetName(string name, int count)
        {
            string preffix = GetPreffix(count - 1);

            if (name.StartsWith(preffix))
                name = name.Substring(preffix.Length);

            return string.Format("{0}{1}", GetPreffix(count), name);
        }

        /// <summary>
        /// Counts of zero or below all map to the first prefix, which is why DoGetName with count 0
        /// also looks for the first prefix.
        /// </summary>
        static string GetPreffix(int count)
        {
            return count <= 0 ? FIRST_PATH_IN_USE_PREFFIX :
                string.Format(OTHER_PATH_IN_USE_PREFFIX_FORMAT, count);
        }

        static Regex mPathInUsePreffixRegex;
    }
}
