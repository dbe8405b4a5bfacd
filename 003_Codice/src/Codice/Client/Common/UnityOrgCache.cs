using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.Common
{
    // Concurrency aware
    public class UnityOrgCache : IUnityOrgCache
    {
        public UnityOrgCache(string configFile)
        {
            mConfigFile = configFile;

            lock (mLock)
            {
                LoadConfig(
                    mConfigFile,
                    out mSlugToIdCache,
                    out mIdToSlugCache);
            }
        }

        internal void SwapFile(string configFile)
        {
            lock (mLock)
            {
                if (PathHelper.IsSamePath(configFile, mConfigFile))
                    return;

                mConfigFile = configFile;

                LoadConfig(
                    mConfigFile,
                    out mSlugToIdCache,
                    out mIdToSlugCache);
            }
        }

        bool IUnityOrgCache.TryGetIdFromSlug(
            string slug,
            out string genesisOrgId)
        {
            genesisOrgId = null;

            if (string.IsNullOrEmpty(slug))
                return false;

            lock (mLock)
            {
                return mSlugToIdCache.TryGetValue(slug, out genesisOrgId);
            }
        }

        bool IUnityOrgCache.TryGetSlugFromId(
            string genesisOrgId,
            out string slug)
        {
            slug = null;

            if (string.IsNullOrEmpty(genesisOrgId))
                return false;

            lock (mLock)
            {
                return mIdToSlugCache.TryGetValue(
                    genesisOrgId, out slug);
            }
        }

        void IUnityOrgCache.AddEntry(string genesisOrgId, string slug)
        {
            lock (mLock)
            {
                SetEntry(slug, genesisOrgId,
                    mSlugToIdCache, mIdToSlugCache);

                SaveConfig(mConfigFile, mSlugToIdCache);
            }
        }

        void IUnityOrgCache.AddEntries(
            IList<string> genesisOrgIds, IList<string> slugs)
        {
            if (genesisOrgIds == null || slugs == null)
                return;

            if (genesisOrgIds.Count != slugs.Count)
                throw new ArgumentException(
                    "genesisOrgIds and slugs arrays must have the same length");

            if (genesisOrgIds.Count == 0)
                return;

            lock (mLock)
            {
                for (int i = 0; i < genesisOrgIds.Count; i++)
                {
                    SetEntry(slugs[i], genesisOrgIds[i],
                        mSlugToIdCache, mIdToSlugCache);
                }

                SaveConfig(mConfigFile, mSlugToIdCache);
            }
        }

        static void SetEntry(
            string slug,
            string genesisOrgId,
            Dictionary<string, string> slugToIdCache,
            Dictionary<string, string> idToSlugCache)
        {
            InvalidateOutdatedData(
                slug, genesisOrgId, slugToIdCache, idToSlugCache);

            // always overwrite the existing value,
            // since the map is supposed to be unique
            slugToIdCache[slug] = genesisOrgId;
            idToSlugCache[genesisOrgId] = slug;
        }

        static void InvalidateOutdatedData(
            string slug,
            string genesisOrgId,
            Dictionary<string, string> slugToIdCache,
            Dictionary<string, string> idToSlugCache)
        {
            string outDatedSlug;
            if (TryGetKeyForValue(
                    genesisOrgId, slugToIdCache, out outDatedSlug))
                slugToIdCache.Remove(outDatedSlug);

            string outDatedGenesisOrgId;
            if (TryGetKeyForValue(
                    slug, idToSlugCache, out outDatedGenesisOrgId))
                idToSlugCache.Remove(outDatedGenesisOrgId);
        }

        static bool TryGetKeyForValue(
            string value,
            Dictionary<string, string> dictionary,
            out string key)
        {
            foreach (KeyValuePair<string, string> kvPair in dictionary)
            {
                if (kvPair.Value != value)
                    continue;

                key = kvPair.Key;
                return true;
            }

            key = null;
            return false;
        }

        static void LoadConfig(
            string configFile,
            out Dictionary<string, string> slugToIdCache,
            out Dictionary<string, string> idToSlugCache)
        {
            slugToIdCache =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            idToSlugCache = new Dictionary<string, string>();

            if (!File.Exists(configFile))
                return;

            try
            {
                using (StreamReader reader = new StreamReader(configFile))
                {
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // skip comments
                        if (line.Trim().StartsWith("//"))
                            continue;

                        string[] split = line.Split(new char[] { ':' }, 2);

                        if (split.Length != 2)
                        {
                            mLog.WarnFormat(
                                "Invalid line in configuration file: {0}", line);
                            continue;
                        }

                        string genesisOrgId = split[0].Trim();
                        string slug = split[1].Trim();

                        slugToIdCache[slug] = genesisOrgId;
                        idToSlugCache[genesisOrgId] = slug;
                    }
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "Can't read configuration from file {0}. {1}", configFile, e.Message);
            }
        }

        static void SaveConfig(
            string configFile,
            Dictionary<string, string> slugToIdCache)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(configFile))
                {
                    writer.WriteLine(
                        "// This file is automatically generated by plastic to store " +
                        "the mapping between organization slugs and genesis organization ids. " +
                        "Do not edit it manually.");
                    writer.WriteLine(
                        "// The format is gensis-organization-id:slug");
                    writer.WriteLine("// Example:");
                    writer.WriteLine("// 4782750061432:myorganization");

                    foreach (KeyValuePair<string, string> kvPair in slugToIdCache)
                    {
                        writer.WriteLine("{0}:{1}", kvPair.Value, kvPair.Key);
                    }
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "Can't write configuration to file {0}. {1}", configFile, e.Message);
            }
        }

        string mConfigFile;
        Dictionary<string, string> mSlugToIdCache;
        Dictionary<string, string> mIdToSlugCache;
        object mLock = new object();

        static ILog mLog = LogManager.GetLogger("UnityOrgCache");
    }
}
