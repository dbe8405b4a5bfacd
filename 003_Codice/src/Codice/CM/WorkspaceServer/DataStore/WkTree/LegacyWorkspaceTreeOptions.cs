/*
 * Turns a legacy workspace tree format version byte into a set of flag options, with one test per
 * flag. The reader uses those tests to decide which optional fields are present in the stored
 * data. Every flag switches on at or above its version threshold except FailWithTransformerRules,
 * which is set below version 7.
 */
using System;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class LegacyWorkspaceTreeOptions
    {
        /// <summary>
        /// Each value is a distinct power of two, so options combine with bitwise OR and are tested
        /// one bit at a time.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            XlinkExpansionRules = 1,
            TransformerRules = 2,
            RepositoryModules = 4,
            FileLocalInfo = 8,
            //FailWithTransformerRules is added here to avoid re-using value that
            //is being used in older versions of this file for a different
            //purpose.
            FailWithTransformerRules = 16,
            WkFsProtection = 32
        }

        /// <summary>
        /// Each test checks a single bit and ignores all others; for example, an Options value of 9
        /// passes both this test and AreXlinkExpansionRulesNeeded.
        /// </summary>
        public static bool IsLocalInfoEnabled(Options options)
        {
            return (options & Options.FileLocalInfo) == Options.FileLocalInfo;
        }

        public static bool AreXlinkExpansionRulesNeeded(Options options)
        {
            return (options & Options.XlinkExpansionRules) == Options.XlinkExpansionRules;
        }

        public static bool IsTransformedRulesVersion(Options options)
        {
            return (options & Options.TransformerRules) == Options.TransformerRules;
        }

        public static bool AreRepositoryModulesNeeded(Options options)
        {
            return (options & Options.RepositoryModules) == Options.RepositoryModules;
        }

        public static bool IsWorkspaceFsProtectionNeeded(Options options)
        {
            return (options & Options.WkFsProtection) == Options.WkFsProtection;
        }

        public static bool NeedFailWithTransformerRules(Options options)
        {
            return (options & Options.FailWithTransformerRules) == Options.FailWithTransformerRules;
        }

        /// <summary>
        /// Example: version 5 gives XlinkExpansionRules, TransformerRules, RepositoryModules and
        /// FailWithTransformerRules (1+2+4+16 = 23); version 8 gives 1+2+4+8+32 = 47; version 2
        /// gives only FailWithTransformerRules (16).
        /// </summary>
        public static Options GetOptionsFromVersion(byte version)
        {
            Options result = Options.None;

            if (version >= EXPANSION_RULES_UPGRADE)
                result |= Options.XlinkExpansionRules;

            if (version >= TRANSFORMER_RULES_UPGRADE)
                result |= Options.TransformerRules;

            if (version >= REPOSITORY_MODULES_UPGRADE)
                result |= Options.RepositoryModules;

            if (version >= FILE_LOCAL_INFO_UPGRADE)
                result |= Options.FileLocalInfo;

            // This comparison is inverted on purpose, so the flag marks versions older than 7
            // rather than newer ones.
            if (version < NEW_MOUNT_POINT_ID_FORMAT_UPGRADE)
                result |= Options.FailWithTransformerRules;

            if (version >= WK_FS_PROTECTION_UPGRADE)
                result |= Options.WkFsProtection;

            return result;
        }

        /// <summary>
        /// The thresholds rise one version per feature, from 3 to 8.
        /// </summary>
        internal const byte EXPANSION_RULES_UPGRADE = 3;
        internal const byte TRANSFORMER_RULES_UPGRADE = 4;
        internal const byte REPOSITORY_MODULES_UPGRADE = 5;
        internal const byte FILE_LOCAL_INFO_UPGRADE = 6;
        internal const byte NEW_MOUNT_POINT_ID_FORMAT_UPGRADE = 7;
        public const byte WK_FS_PROTECTION_UPGRADE = 8;
    }
}
