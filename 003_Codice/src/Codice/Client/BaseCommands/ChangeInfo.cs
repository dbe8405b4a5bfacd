/*
 * Holds one workspace item's change record and turns its ChangeTypes flags into a localized status
 * text. GetStatusStrFromChangedType checks Ignored and Private first, otherwise builds text from
 * the controlled-change flags, then appends the Cloaked and HiddenChanged markers after " / ".
 * IsDirectory falls back from local file-system info to revision info to the disk. GetExtension
 * caches a value that depends on IsDirectory, and ClearExtension resets that cache so it is
 * recomputed.
 */
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    public class ChangeInfo : IFileSystemObject
    {
        public string Path;
        public string OldPath;
        public EnumRevisionType DataType;
        public ClientXlink ClientXLink;
        public MountPointWithPath XlinkParentMount;
        public RevisionInfo RevInfo;
        public RevisionInfo ReplacedRevInfo;
        public FileLocalInfo WkLocalInfo;
        public ChangeTypes ChangeTypes;
        public MountPointWithPath Mount;

        /// <summary>
        /// Takes the repository from the xlink when the item is one, otherwise from Mount, so Mount
        /// has to be set for any item without ClientXLink.
        /// </summary>
        public RepositorySpec RepositorySpec
        {
            get
            {
                if (IsXlink)
                    return ClientXLink.RepSpec;
                return Mount.RepSpec;
            }
        }

        public bool IsXlink { get { return ClientXLink != null; } }

        /// <summary>
        /// Checks in a fixed order: present local file-system info wins, then the revision type,
        /// and only when both are unavailable does it ask the disk whether Path exists as a
        /// directory.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                if (!LocalInfo.IsMissing)
                    return LocalInfo.IsDir;

                if (RevInfo != null)
                    return RevInfo.Type == EnumRevisionType.enDirectory;

                return Directory.Exists(Path);
            }
        }

        /// <summary>
        /// Computed once and cached in mExtension, and directories get an empty string. The cached
        /// value stays the same after Path or IsDirectory changes until ClearExtension runs.
        /// </summary>
        public string GetExtension()
        {
            if (mExtension == null)
            {
                mExtension = IsDirectory ? string.Empty :
                    System.IO.Path.GetExtension(Path);
            }

            return mExtension;
        }

        public int RemovedLevelDepth { get { return RemovedLvl; } }

        public string GetFullPath()
        {
            return Path;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetStatusStrFromChangedType(bool checkedForChanged)
        {
            // Ignored and Private take precedence over every other flag and are returned without
            // the Cloaked or HiddenChanged suffixes.
            if (ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.Ignored))
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Ignored);

            if (ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.Private))
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Private);

            string baseStatus = GetStatusStrFromControlledChangedType(checkedForChanged);

            return AppendCloakedAndHiddenChanged(baseStatus, ChangeTypes);
        }

        internal void ClearExtension()
        {
            mExtension = null;
        }

        /// <summary>
        /// Removal is checked before move and move before add, so an item flagged both Moved and
        /// Deleted reads as removed. Replaced wins over Copied, and either one is joined to the
        /// modification text only when Changed or CheckedOut is also set: Copied plus Changed gives
        /// the Copied text, " / ", then the Changed text.
        /// </summary>
        string GetStatusStrFromControlledChangedType(bool checkedForChanged)
        {
            if (ChangeTypesOperator.ContainsAny(ChangeTypes,
                ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                // The local variant is chosen whenever LocallyDeleted is among the flags, even if
                // Deleted is set too.
                return ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.LocallyDeleted) ?
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RemovedLocally) :
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Removed);
            }

            if (ChangeTypesOperator.ContainsAny(ChangeTypes,
                ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                return ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.LocallyMoved) ?
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MovedLocally) :
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Moved);
            }

            if (ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.Added))
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Added);

            // Without copy or replace, the result is just the modification text, which may be
            // empty.
            if (!ChangeTypesOperator.ContainsAny(ChangeTypes, ChangeTypes.Copied | ChangeTypes.Replaced))
                return GetModifiedStatusStrFromControlledChangedType(checkedForChanged);

            string copyReplaceStatusStr = ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.Replaced) ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Replaced) :
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Copied);

            if (!ChangeTypesOperator.ContainsAny(ChangeTypes,
                ChangeTypes.Changed | ChangeTypes.CheckedOut))
                return copyReplaceStatusStr;

            return copyReplaceStatusStr + " / " + GetModifiedStatusStrFromControlledChangedType(checkedForChanged);
        }

        /// <summary>
        /// Changed together with CheckedOut gives the combined key, Changed alone gives Changed,
        /// and with neither flag the result is empty. A checked-out item without Changed reads as
        /// unchanged only when checkedForChanged is true; otherwise the plain checked-out text is
        /// used.
        /// </summary>
        string GetModifiedStatusStrFromControlledChangedType(bool checkedForChanged)
        {
            if (ChangeTypesOperator.AreAllSet(ChangeTypes,
                ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckedOutChangedKey);
            }

            if (ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.Changed))
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Changed);

            if (!ChangeTypesOperator.AreAllSet(ChangeTypes, ChangeTypes.CheckedOut))
                return string.Empty;

            return checkedForChanged ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckedOutUnchangedKey) :
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckedOutKey);
        }

        /// <summary>
        /// Each marker is appended independently, so an item that is both cloaked and
        /// hidden-changed gets both markers, Cloaked first. An empty base status still gets the
        /// separator, which gives " / " followed by the marker.
        /// </summary>
        static string AppendCloakedAndHiddenChanged(string baseStatus, ChangeTypes changeTypes)
        {
            if (ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.Cloaked))
            {
                baseStatus = string.Format("{0} / {1}",
                    baseStatus, BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Cloaked));
            }

            if (ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.HiddenChanged))
            {
                baseStatus = string.Format("{0} / {1}",
                    baseStatus, BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.HiddenChanged));
            }

            return baseStatus;
        }

        /// <summary>
        /// Starts true, and ChangeInfoTestingDirectories sets it through its constructor.
        /// </summary>
        internal bool bIsEmptyDir = true;
        /// <summary>
        /// BestLvlMatch starts at -1 and RemovedLvl at 0; RemovedLvl is the value RemovedLevelDepth
        /// returns.
        /// </summary>
        internal int BestLvlMatch = -1;
        internal int RemovedLvl = 0;

        /// <summary>
        /// Defaults to FsNode.Missing, which makes IsDirectory skip the local check until real
        /// file-system info is assigned.
        /// </summary>
        public FsNode LocalInfo = FsNode.Missing;
        public double SimilarityPerUnit = 1.0d;

        string mExtension = null;
    }

    public class ChangeInfoTestingDirectories : ChangeInfo
    {
        public ChangeInfoTestingDirectories(bool bIsEmptyDir)
        {
            this.bIsEmptyDir = bIsEmptyDir;
        }
    }
}
