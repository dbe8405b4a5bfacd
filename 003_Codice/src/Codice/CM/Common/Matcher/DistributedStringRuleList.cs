/*
 * Groups string rules into buckets keyed by an IKeyGenerator, so a lookup for a path returns only
 * the rules whose key equals the path's key rather than every rule. Build sorts the rules longest
 * first and sets the top-level key size to the shortest rule's length. Rules that share a key go
 * into a flat list. After loading, any list of 50 or more rules is re-bucketed recursively with a
 * key sized to its own shortest rule. A lookup walks down the nested buckets with the path and
 * returns the flat list it ends at, or null.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    internal class DistributedStringRuleList
    {
        DistributedStringRuleList()
        {
        }

        /// <summary>
        /// Instances can only be created here because the constructor is private, so an instance is
        /// always initialized. The caller's list is sorted in place.
        /// </summary>
        internal static DistributedStringRuleList Build(
            List<string> rules, IKeyGenerator keyGenerator, IEqualityComparer<string> pathComparer)
        {
            DistributedStringRuleList result = new DistributedStringRuleList();
            result.Initialize(rules, keyGenerator, pathComparer);
            return result;
        }

        /// <summary>
        /// The result is a list of candidates, not a verified match, so the caller still has to
        /// test each rule. Null means either no rules were loaded or no bucket has the path's key.
        /// </summary>
        internal IList<string> GetRulesForPath(string path)
        {
            if (mDistributedRules == null)
                return null;

            return mDistributedRules.GetRules(path);
        }

        void Initialize(List<string> rules, IKeyGenerator keyGenerator, IEqualityComparer<string> pathComparer)
        {
            // With no rules, mDistributedRules stays null, and GetRulesForPath reads that as no
            // candidates.
            if (rules.Count == 0)
                return;

            int keySize;

            if (rules.Count > 1)
            {
                IComparer<string> comparer = new ReverseLengthComparer();
                rules.Sort(comparer);
            }

            // After the descending sort the last rule is the shortest. For example, the rules
            // "abcdef", "abc" and "x" give a key size of 1.
            keySize = rules[rules.Count - 1].Length;
            mDistributedRules = new DistributedList(keyGenerator, keySize, pathComparer);

            foreach (string rule in rules)
                mDistributedRules.AddRule(rule);

            mDistributedRules.SplitBigValues(pathComparer);
        }

        class ReverseLengthComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Longer strings sort first. Equal lengths compare as equal, so List.Sort may
                // leave them in any relative order.
                return x.Length == y.Length ? 0 : x.Length < y.Length ? 1 : -1;
            }
        }

        interface IPartialList
        {
            IList<string> GetRules(string path);
            void AddRule(string rule);
        }

        class SimpleList : IPartialList
        {
            internal static bool IsSimpleList(IPartialList partialList)
            {
                return partialList is SimpleList;
            }

            /// <summary>
            /// The path is ignored because a flat list holds every rule of its bucket.
            /// SplitBigValues relies on this when it passes null.
            /// </summary>
            public IList<string> GetRules(string path)
            {
                return mRules;
            }

            public void AddRule(string rule)
            {
                mRules.Add(rule);
            }

            IList<string> mRules = new List<string>();
        }

        class DistributedList : IPartialList
        {
            internal DistributedList(
                IKeyGenerator keyGenerator, int keySize, IEqualityComparer<string> pathComparer)
            {
                mKeyGenerator = keyGenerator;
                mRules = new Dictionary<string, IPartialList>(pathComparer);
                mKeySize = keySize;
            }

            public IList<string> GetRules(string path)
            {
                string key = GetKey(path);
                IPartialList partialList;

                // A path whose key has no bucket cannot meet any rule here, so null is returned.
                if (!mRules.TryGetValue(key, out partialList))
                    return null;

                return partialList.GetRules(path);
            }

            public void AddRule(string rule)
            {
                string key = GetKey(rule);
                IPartialList partialList;

                if (!mRules.TryGetValue(key, out partialList))
                {
                    partialList = new SimpleList();
                    mRules[key] = partialList;
                }

                partialList.AddRule(rule);
            }

            internal void SplitBigValues(IEqualityComparer<string> pathComparer)
            {
                // The loop works on a copy of the keys because buckets are replaced in the
                // dictionary while it runs.
                IList<string> keys = new List<string>(mRules.Keys);

                foreach (string key in keys)
                {
                    IPartialList partialList;
                    if (!mRules.TryGetValue(key, out partialList))
                        continue;

                    if (!SimpleList.IsSimpleList(partialList))
                        continue;

                    IList<string> rules = partialList.GetRules(null);

                    if (rules.Count < SIZE_TO_SPLIT)
                        continue;

                    // Rules reach each bucket in the descending-length order of the initial sort,
                    // so the last one is the shortest and sets the nested key size.
                    int keySize = rules[rules.Count - 1].Length;

                    // When the shortest rule already equals the current key size, re-keying would
                    // give the same keys, so the bucket stays flat. This is one of the conditions
                    // that ends the recursion through ConverToDistributed.
                    if (keySize == this.mKeySize)
                        continue;

                    DistributedList newPartialList = ConverToDistributed(keySize, rules, pathComparer);

                    // A split that puts every rule under a single key gains nothing, so the flat
                    // list is kept.
                    if (newPartialList.mRules.Count == 1)
                        continue;

                    mRules[key] = newPartialList;
                }
            }

            DistributedList ConverToDistributed(
                int keySize, IList<string> rules, IEqualityComparer<string> pathComparer)
            {
                DistributedList newDistributed = new DistributedList(
                    mKeyGenerator, keySize, pathComparer);

                foreach (string rule in rules)
                    newDistributed.AddRule(rule);

                newDistributed.SplitBigValues(pathComparer);

                return newDistributed;
            }

            string GetKey(string path)
            {
                // Strings shorter than the key size are used whole as their key, the same way for
                // rules and paths. A short path therefore lands in the bucket of an identical
                // short rule.
                if (path.Length < mKeySize)
                    return path;

                return mKeyGenerator.CalculateKey(path, mKeySize);
            }

            Dictionary<string, IPartialList> mRules;
            IKeyGenerator mKeyGenerator;
            int mKeySize = -1;

            /// <summary>
            /// Buckets with fewer rules than this stay flat.
            /// </summary>
            const int SIZE_TO_SPLIT = 50;
        }

        DistributedList mDistributedRules;
    }
}
