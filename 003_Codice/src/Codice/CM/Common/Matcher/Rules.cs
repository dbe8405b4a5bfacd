/*
 * Holds one filter's rules sorted by kind: exact-lookup kinds (extensions, names, full paths,
 * directory-content names) in hash sets using the given path comparer, scanned kinds (starts-with,
 * ends-with, contains fragments, regular expressions) in lists, plus a flag for a match-everything
 * rule. Each Add method skips duplicates, and AddRules merges another instance the same way. The
 * starts-with and ends-with lists are also turned on demand into DistributedStartWithRules and
 * DistributedEndsWithRules objects, built once under a lock and dropped whenever a rule of that
 * kind is added so the next request rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    internal class Rules
    {
        /// <summary>
        /// The comparer drives both the hash sets and de-duplication in the lists, and
        /// pathComparison the StartsWith checks here and in the distributed rules.
        /// </summary>
        internal Rules(IEqualityComparer<string> pathComparer, StringComparison pathComparison)
        {
            mPathComparer = pathComparer;
            mPathComparison = pathComparison;
            mExtensions = new HashSet<string>(pathComparer);
            mNames = new HashSet<string>(pathComparer);
            mFullPaths = new HashSet<string>(pathComparer);
            mDirectoriesContentByName = new HashSet<string>(pathComparer);
            mStartsWithPaths = new List<string>();
            mEndsWithPaths = new List<string>();
            mExpressions = new List<Regex>();
            mContainsFragments = new List<string>();
        }
        internal HashSet<string> Extensions { get { return mExtensions; } }
        internal HashSet<string> Names { get { return mNames; } }
        internal HashSet<string> FullPaths { get { return mFullPaths; } }
        internal IList<Regex> Expressions { get { return mExpressions; } }
        internal HashSet<string> DirectoriesContentByName { get { return mDirectoriesContentByName; } }
        internal bool ContainsEverythingRule { get { return mbContainsEverythingRule; } }
        internal List<string> ContainsFragments { get { return mContainsFragments; } }
        /// <summary>
        /// True only when all nine rule kinds, the everything flag included, are empty; AddRules
        /// uses it to skip merging.
        /// </summary>
        internal bool IsEmpty
        {
            get
            {
                return (mExtensions.Count == 0 &&
                    mNames.Count == 0 &&
                    mFullPaths.Count == 0 &&
                    mExpressions.Count == 0 &&
                    mDirectoriesContentByName.Count == 0 &&
                    mStartsWithPaths.Count == 0 &&
                    mEndsWithPaths.Count == 0 &&
                    !mbContainsEverythingRule &&
                    mContainsFragments.Count == 0);
            }
        }
        /// <summary>
        /// True when any kind other than full paths, starts-with paths and directory-content names
        /// holds a rule; those three are left out of this check.
        /// </summary>
        internal bool HasPathIndependentRules
        {
            get
            {
                return (mbContainsEverythingRule ||
                    mExpressions.Count > 0 ||
                    mContainsFragments.Count > 0 ||
                    mExtensions.Count > 0 ||
                    mNames.Count > 0 ||
                    mEndsWithPaths.Count > 0);
            }
        }
        public StringComparison PathComparison { get { return mPathComparison; } }
        /// <summary>
        /// Double-checked initialization: the first volatile read skips the lock once the object
        /// exists, and the second read under the lock keeps two threads from both building it.
        /// </summary>
        internal DistributedStartWithRules GetDistributedStartsWithPaths()
        {
            if (mDistributedStartsWithPaths != null)
                return mDistributedStartsWithPaths;
            lock (mDistributedStartsWithPathsInitLock)
            {
                if (mDistributedStartsWithPaths != null)
                    return mDistributedStartsWithPaths;
                mDistributedStartsWithPaths = DistributedStartWithRules.Build(
                    mStartsWithPaths, mPathComparer, mPathComparison);
                return mDistributedStartsWithPaths;
            }
        }
        /// <summary>
        /// Same lazy pattern as GetDistributedStartsWithPaths, built from mEndsWithPaths.
        /// </summary>
        internal DistributedEndsWithRules GetDistributedEndsWithPaths()
        {
            if (mDistributedEndsWithPaths != null)
                return mDistributedEndsWithPaths;
            lock (mDistributedEndsWithPathsInitLock)
            {
                if (mDistributedEndsWithPaths != null)
                    return mDistributedEndsWithPaths;
                mDistributedEndsWithPaths = DistributedEndsWithRules.Build(
                    mEndsWithPaths, mPathComparer, mPathComparison);
                return mDistributedEndsWithPaths;
            }
        }
        /// <summary>
        /// Tells whether any full-path or starts-with rule lies below path taken as a directory.
        /// path first gets a trailing '/', so "/src" becomes "/src/" and "/src/a.c" counts while
        /// "/srcold/a.c" does not; null or empty becomes "/". A starts-with rule exactly equal to
        /// the normalized path is skipped, while full paths are not.
        /// </summary>
        internal bool HasPathRulesStartingWith(string path)
        {
            path = GetDirectoryPath(path);
            foreach (string fullPath in mFullPaths)
            {
                if (fullPath.StartsWith(path, mPathComparison))
                    return true;
            }
            foreach (string fullPath in mStartsWithPaths)
            {
                if (fullPath == path)
                    continue;
                if (fullPath.StartsWith(path, mPathComparison))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Merges another instance: the everything flag is ORed in, and a cached distributed object
        /// is cleared only when the merged rules bring entries of its kind.
        /// </summary>
        internal void AddRules(Rules rules)
        {
            if (rules.IsEmpty)
                return;
            mbContainsEverythingRule |= rules.mbContainsEverythingRule;
            AddNonDuplicatedRules(rules.mFullPaths, mFullPaths);
            AddNonDuplicatedRules(rules.mNames, mNames);
            AddNonDuplicatedRules(rules.mExtensions, mExtensions);
            AddNonDuplicatedRules(rules.mStartsWithPaths, mStartsWithPaths);
            AddNonDuplicatedRules(rules.mEndsWithPaths, mEndsWithPaths);
            AddNonDuplicatedRules(rules.mDirectoriesContentByName, mDirectoriesContentByName);
            AddNonDuplicatedRules(rules.mExpressions, mExpressions);
            AddNonDuplicatedRules(rules.mContainsFragments, mContainsFragments);
            if (rules.mEndsWithPaths.Count > 0)
                mDistributedEndsWithPaths = null;
            if (rules.mStartsWithPaths.Count > 0)
                mDistributedStartsWithPaths = null;
        }
        internal void AddEverythingRule()
        {
            mbContainsEverythingRule = true;
        }
        internal void AddFullPathRule(string path)
        {
            AddNonDuplicatedRule(path, mFullPaths);
        }
        internal void AddNameRule(string name)
        {
            AddNonDuplicatedRule(name, mNames);
        }
        internal void AddExtensionRule(string extension)
        {
            AddNonDuplicatedRule(extension, mExtensions);
        }
        internal void AddDirectoryContentByNameRule(string name)
        {
            AddNonDuplicatedRule(name, mDirectoriesContentByName);
        }
        /// <summary>
        /// Clearing the cached object makes the next GetDistributedStartsWithPaths rebuild it with
        /// this rule included; AddEndsWithRule does the same for ends-with rules.
        /// </summary>
        internal void AddStartsWithRule(string rule)
        {
            AddNonDuplicatedRule(rule, mStartsWithPaths);
            mDistributedStartsWithPaths = null;
        }
        internal void AddEndsWithRule(string rule)
        {
            AddNonDuplicatedRule(rule, mEndsWithPaths);
            mDistributedEndsWithPaths = null;
        }
        internal void AddRegexRule(Regex exp)
        {
            AddNonDuplicatedRule(exp, mExpressions);
        }
        internal void AddContainsRule(string rule)
        {
            AddNonDuplicatedRule(rule, mContainsFragments);
        }

        void AddNonDuplicatedRule(
            string rule, 
            HashSet<string> rules)
        {
            rules.Add(rule);
        }

        /// <summary>
        /// Lists have no built-in uniqueness, so each add scans the whole list with the path
        /// comparer, a cost that grows with the list length.
        /// </summary>
        void AddNonDuplicatedRule(
            string rule,
            IList<string> rules)
        {
            foreach (string item in rules)
            {
                if (mPathComparer.Equals(item, rule))
                    return;
            }
            rules.Add(rule);
        }
        /// <summary>
        /// Two regexes count as the same rule when the pattern text returned by ToString is
        /// identical.
        /// </summary>
        void AddNonDuplicatedRule(
            Regex rule,
            IList<Regex> rules)
        {
            string rulePattern = rule.ToString();
            foreach (Regex item in rules)
            {
                string itemStr = item.ToString();
                if (itemStr.Equals(rulePattern))
                    return;
            }
            rules.Add(rule);
        }
        void AddNonDuplicatedRules(
            HashSet<string> rulesToAdd, HashSet<string> rules)
        {
            foreach (string rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }
        void AddNonDuplicatedRules(
            IList<string> rulesToAdd, IList<string> rules)
        {
            foreach (string rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }
        void AddNonDuplicatedRules(
            IList<Regex> rulesToAdd, IList<Regex> rules)
        {
            foreach (Regex rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }

        /// <summary>
        /// Appends '/' unless it is already there; null or empty gives "/".
        /// </summary>
        static string GetDirectoryPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return '/'.ToString();
            return (path[path.Length - 1] != '/') ? path + "/" : path;
        }

        HashSet<string> mExtensions;
        HashSet<string> mNames;

        HashSet<string> mFullPaths;
        HashSet<string> mDirectoriesContentByName;
        List<string> mStartsWithPaths;
        List<string> mEndsWithPaths;
        IList<System.Text.RegularExpressions.Regex> mExpressions;
        List<string> mContainsFragments;
        IEqualityComparer<string> mPathComparer;
        StringComparison mPathComparison;
        volatile bool mbContainsEverythingRule = false;
        /// <summary>
        /// volatile so the lock-free first reads in the Get methods see a fully built object.
        /// </summary>
        volatile DistributedStartWithRules mDistributedStartsWithPaths;
        volatile DistributedEndsWithRules mDistributedEndsWithPaths;
        object mDistributedStartsWithPathsInitLock = new object();
        object mDistributedEndsWithPathsInitLock = new object();
    }
}
