/*
 * Maps automatic resolutions for directory conflicts from a settings string of semicolon-separated
 * key-resolution pairs, such as "eviltwin-src;deletechange-dst". The constructor parses the string
 * once into a dictionary from conflict key to resolution. GetResolutionType later turns a conflict
 * into its key and looks that key up. An "all" entry overrides every specific entry, and a
 * conflict with no key or no entry gets None.
 */
using Codice.CM.Common.Merge;
using Codice.Client.Commands;
using Codice.LogWrapper;
using System;
using System.Collections.Generic;

namespace Codice.Client.Cm.Commands.Merge
{
    class AutomaticConflictConfigurator
    {
        /// <summary>
        /// Key that, when present, applies its resolution to every conflict whatever its type.
        /// </summary>
        private const string ALL = "all";
        static readonly ILog mLog = LogManager.GetLogger("Merge");

        /// <summary>
        /// Lower-case conflict key mapped to a MergeContributorType stored as a short; filled only
        /// during construction.
        /// </summary>
        private Dictionary<string, short> mConflicts = new Dictionary<string, short>();

        public AutomaticConflictConfigurator(string entries)
        {
            mConflicts = new Dictionary<string, short>();
            // A malformed or repeated entry throws out of Parse. The exception is logged here,
            // entries parsed before it stay in the dictionary, and the rest are dropped.
            try
            {
                Parse(entries);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("The conflict entries '{0}' could not been resolved. Error {1}",
                    entries, ex.Message);
            }
        }

        public MergeContributorType GetResolutionType(DirectoryConflict conflict)
        {
            short resolution;

            // Checked first, so "all-dst;eviltwin-src" resolves an evil twin conflict as
            // KeepDestination.
            if (mConflicts.TryGetValue(ALL, out resolution))
                return (MergeContributorType)resolution;

            string key = GetConflictKey(conflict);

            if (key == null)
                return MergeContributorType.None;

            if (mConflicts.TryGetValue(key, out resolution))
                return (MergeContributorType)resolution;

            return MergeContributorType.None;
        }

        void Parse(string entries)
        {
            if (entries == null || entries == string.Empty)
                return;

            // Lowering the whole string makes keys and resolution words case-insensitive, so they
            // match the lower-case keys built in GetConflictKey.
            entries = entries.ToLower();
            string[] entryList = entries.Split(';');

            foreach (string entry in entryList)
            {
                ParseEntry(entry);
            }
        }

        void ParseEntry(string entry)
        {
            // Only the first two pieces are used. An entry with no '-' throws when data[1] is
            // read, and so does the empty entry left by a trailing ';'. Add throws on a repeated
            // key. Any of these ends parsing.
            string[] data = entry.Split('-');
            string conflictKey = data[0];
            string resolution = data[1];

            mConflicts.Add(conflictKey, GetConflictResolution(resolution));
        }

        string GetConflictKey(DirectoryConflict conflict)
        {
            string key = null;

            // The checks have no else, so if a conflict matched several of these types, the last
            // matching check would set the key. A type not listed leaves the key null.
            if (conflict is EvilTwinConflict)
            {
                if (((EvilTwinConflict)conflict).IsMovedEvilTwin)
                    key = "movedeviltwin";
                else
                    key = "eviltwin";
            }

            if (conflict is ChangeDeleteConflict)
            {
                if (((ChangeDeleteConflict)conflict).IsChangeDelete)
                    key = "changedelete";
                else
                    key = "deletechange";
            }

            if (conflict is MoveDeleteConflict)
            {
                if (((MoveDeleteConflict)conflict).IsMoveDelete)
                    key = "movedelete";
                else
                    key = "deletemove";
            }

            if (conflict is LoadedTwiceConflict)
            {
                key = "loadedtwice";
            }

            if (conflict is AddMoveConflict)
            {
                if (((AddMoveConflict)conflict).IsAddMove)
                    key = "addmove";
                else
                    key = "moveadd";
            }

            if (conflict is DivergentMoveConflict)
            {
                key = "divergentmove";
            }

            if (conflict is CycleMoveConflict)
            {
                key = "cyclemove";
            }

            return key;
        }

        short GetConflictResolution(string resolution)
        {
            // Trimmed here, so "eviltwin- src" still maps to KeepSource. Any word other than src
            // or dst becomes None.
            resolution = resolution.Trim().ToLower();

            if (resolution == "src")
                return (short)MergeContributorType.KeepSource;

            if (resolution == "dst")
                return (short)MergeContributorType.KeepDestination;

            return (short)MergeContributorType.None;
        }
    }
}
