/*
 * Carries an optional lock rule whose layout depends on the version. A leading bool is true when
 * there is no rule. Versions 1 and below then write an obsolete empty string before the rules, and
 * version 0 adds a trailing true bool. Version 2 adds the excluded branches, with a count of -1
 * meaning null. Deserialize checks the version against 1 to 2, so it never reads the trailing bool
 * that version 0 writes.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class LockRuleResponseMessage : INetworkMessage
    {
        internal LockRule LockRule;
        internal byte Version = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // True means nothing follows, so a null rule costs only this byte after the version.
            writer.WriteBool(LockRule == null);

            if (LockRule == null)
                return;

            if (Version <= 1)
            {
                // Obsolete field, always sent empty
                writer.WriteString(string.Empty);
            }

            writer.WriteString(LockRule.Rules);

            if (Version == 0)
            {
                writer.WriteBool(true);
            }

            if (Version == 2)
            {
                // A count of -1 keeps null apart from empty. A null list writes -1 and no strings,
                // while an empty list writes 0 and no strings.
                int excludedBranchesCount = LockRule.ExcludedBranches != null ? LockRule.ExcludedBranches.Count : -1;
                writer.WriteInt32(excludedBranchesCount);

                if (LockRule.ExcludedBranches == null)
                    return;

                foreach (string branchSpec in LockRule.ExcludedBranches)
                    writer.WriteString(branchSpec);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);

            if (reader.ReadBoolean())
            {
                // With no rule, LockRule keeps whatever it held before; on a new instance that is
                // null.
                return;
            }

            if (Version <= 1)
            {
                // Obsolete field, ignored
                reader.ReadString();
            }

            string rules = reader.ReadString();

            if (Version == 2)
            {
                int excludedBranchesCount = reader.ReadInt32();

                // -1 restores a null exclusion list, so null and empty both survive the round
                // trip.
                if (excludedBranchesCount == -1)
                {
                    LockRule = new LockRule(rules, null);
                    return;
                }

                List<string> excludedBranches = new List<string>();
                for (int i = 0; i < excludedBranchesCount; i++)
                    excludedBranches.Add(reader.ReadString());

                LockRule = new LockRule(rules, excludedBranches);
            }
            else
            {
                // Version 1 has no exclusion list on the wire, so null is passed.
                LockRule = new LockRule(rules, null);
            }
        }
    }
}        
