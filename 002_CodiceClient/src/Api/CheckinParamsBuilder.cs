/*
 * Builds the CheckinParams for a checkin or a shelve from request data, resolving paths against
 * the workspace path given at construction. Missing data falls back to defaults: no paths select
 * the workspace root and no comment becomes an empty string. The timestamp is the local time at
 * which Build or BuildForShelve is called.
 */
using System;

using Codice.Client.Api.Model;
using Codice.Client.Commands.CheckIn;

namespace Codice.Client.Api
{
    internal class CheckinParamsBuilder
    {
        internal CheckinParamsBuilder(string wkPath)
        {
            mWkPath = wkPath;
        }

        internal CheckinParams BuildForShelve(ShelveCreateData shelveData)
        {
            return new CheckinParams
            {
                paths = InputPathsNormalizer.BuildSelectedPathsList(mWkPath, shelveData?.Paths).ToArray(),
                flags = GetShelveFlags(shelveData),
                comment = shelveData?.Comment ?? string.Empty,
                time = DateTime.Now
            };
        }

        internal CheckinParams Build(CheckinData checkinData)
        {
            return new CheckinParams
            {
                paths = InputPathsNormalizer.BuildSelectedPathsList(mWkPath, checkinData?.Paths).ToArray(),
                flags = GetFlags(checkinData),
                comment = GetComment(checkinData),
                time = DateTime.Now
            };
        }

        private bool IsDefaultPath(CheckinData checkinData)
        {
            return checkinData == null || checkinData.Paths == null || checkinData.Paths.Length == 0;
        }

        private CheckinFlags GetFlags(CheckinData checkinData)
        {
            if (HasRecurseFlag(checkinData))
                return CheckinFlags.Recurse;

            return CheckinFlags.None;
        }

        private CheckinFlags GetShelveFlags(ShelveCreateData shelveCreateData)
        {
            // A shelve is always recursive, whatever paths are given.
            CheckinFlags result = CheckinFlags.Shelve | CheckinFlags.Recurse;

            // Only an explicitly empty Paths array adds ProcessAllMerges. With a null shelveData
            // or null Paths, the lifted comparison null == 0 is false, so nothing is added, even
            // though both cases also select the workspace root.
            if (shelveCreateData?.Paths?.Length == 0)
                result |= CheckinFlags.ProcessAllMerges;

            return result;
        }

        private bool HasRecurseFlag(CheckinData checkinData)
        {
            // Checking in the whole workspace root is always recursive. With explicit paths,
            // recursion happens only when Recurse is true, and a null Recurse counts as false.
            if (IsDefaultPath(checkinData))
                return true;

            return checkinData.Recurse.HasValue && checkinData.Recurse.Value;
        }

        private string GetComment(CheckinData checkinData)
        {
            if (checkinData == null || checkinData.Comment == null)
                return string.Empty;

            return checkinData.Comment;
        }

        string mWkPath;
    }
}
