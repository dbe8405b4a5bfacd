/*
 * Persists the two visibility maps as strings under the keys "branches" and "visiblebranches".
 * They live in a repository-scoped section of hidden_branches.conf, reached through
 * ConfigurationManager. Each entry is a Guid split into two longs joined by '&', followed by ':'
 * and the hide-children flag, and entries are separated by commas. Loading is lenient: any failure
 * while reading the section yields empty maps, and malformed entries are skipped one by one.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Utils;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class HiddenBranchSerializer : IHiddenBranchSerializer
    {
        protected const string HIDDEN_BRANCHES_CONFIGFILE = "hidden_branches.conf";

        private string _repositoryName;

        public HiddenBranchSerializer(string repositoryName)
        {
            _repositoryName = repositoryName;
        }

        /// <summary>
        /// Virtual, so a subclass can use a different file while the read and write logic stays the
        /// same.
        /// </summary>
        protected virtual string HiddenBranchesConfigFile
        {
            get { return HIDDEN_BRANCHES_CONFIGFILE; }
        }

        public void Serialize(
            Dictionary<Guid, bool> hiddenBranches,
            Dictionary<Guid, bool> visibleBranches)
        {
            string serializedHiddenBranches = CreateSerializedIds(hiddenBranches);
            string serializedVisibleBranches = CreateSerializedIds(visibleBranches);

            SaveToDisk(serializedHiddenBranches, serializedVisibleBranches);
        }

        protected void SaveToDisk(
            string serializedHiddenBranches,
            string serializedVisibleBranches)
        {
            ConfigurationSection section =
                ConfigurationManager.GetSection(
                    HiddenBranchesConfigFile, _repositoryName);

            // Both keys are written together, so the stored hidden and visible maps always come
            // from the same call.
            section.SetString("branches", serializedHiddenBranches);
            section.SetString("visiblebranches", serializedVisibleBranches);
        }

        public void Deserialize(
            out Dictionary<Guid, bool> hiddenBranches,
            out Dictionary<Guid, bool> visibleBranches)
        {
            LoadFromDisk(out hiddenBranches, out visibleBranches);
        }

        protected void LoadFromDisk(
            out Dictionary<Guid, bool> hiddenBranches,
            out Dictionary<Guid, bool> visibleBranches)
        {
            // These empty maps are what callers get if anything in the try block throws.
            hiddenBranches = new Dictionary<Guid, bool>();
            visibleBranches = new Dictionary<Guid, bool>();
            try
            {
                ConfigurationSection section =
                    ConfigurationManager.GetSection(
                        HiddenBranchesConfigFile, _repositoryName);

                string hiddenBranches1 = section.GetString("branches");
                string hiddenVisibleBranches = section.GetString("visiblebranches");

                hiddenBranches = DeserializeGuids(hiddenBranches1);
                visibleBranches = DeserializeGuids(hiddenVisibleBranches);
            }
            catch
            {
            }
        }

        public string CreateSerializedIds(Dictionary<Guid, bool> hiddenBranches)
        {
            bool isFirst = true;
            StringBuilder sb = new StringBuilder();

            foreach (Guid key in hiddenBranches.Keys)
            {
                long ix = 0;
                long iy = 0;

                ConfigurationSection.GuidToLongs(key, out ix, out iy);

                bool hideChildren = hiddenBranches[key];

                // Each entry has the form "<ix>&<iy>:True". bool.ToString writes True or False,
                // which Boolean.Parse reads back.
                string serializedValue =
                    $"{ix}{"&"}{iy}:{hideChildren}";

                // Entries are joined with commas and no trailing separator, and an empty map
                // yields an empty string.
                if (isFirst)
                {
                    sb.Append(serializedValue);
                    isFirst = false;
                }
                else
                {
                    sb.Append("," + serializedValue);
                }
            }
            return sb.ToString();
        }

        public Dictionary<Guid, bool> DeserializeGuids(string target)
        {
            Dictionary<Guid, bool> result = new Dictionary<Guid, bool>();
            // A null or empty string gives an empty map, which matches what CreateSerializedIds
            // writes for an empty map.
            if (target == null || target == string.Empty)
                return result;//no strings to read

            string[] strings = target.Split(new char[] { ',' });

            if (strings == null || strings.Length == 0)
                return null;

            for (int i = 0; i < strings.Length; i++)
            {
                try
                {
                    string str = strings[i];

                    string[] subStrings = str.Split(new char[] { ':' });

                    string guidString = subStrings[0];

                    // An entry without a ':' part is read as hiding children.
                    bool hideChildren = true;

                    if (subStrings.Length > 1)
                    {
                        hideChildren = Boolean.Parse(subStrings[1]);
                    }

                    string[] values = guidString.Split(new char[] { '&' });

                    // An entry missing the '&' part, or holding a non-numeric half, throws here
                    // and is dropped by the catch below.
                    Guid resultGuid = ConfigurationSection.GuidFromLongs(
                        Int64.Parse(values[0]), Int64.Parse(values[1]));

                    // If a Guid appears twice, the later entry's flag wins.
                    result[resultGuid] = hideChildren;
                }
                catch
                {
                }
            }
            return result;
        }
    }
}
