/*
 * Builds the records that describe a revision, a move or a removal in scripting output, and
 * defines their XML form: a Revision element with sixteen ordered elements. Three internal factory
 * methods start from BuildRevisionDisplay, which fills the fields shared by every repository
 * object, and then set the fields for their own kind. The raw server and repository spec live in
 * fields excluded from XML. The serialized Server and RepositorySpec elements come from properties
 * that pass the server through ResolveServer.ToDisplayString. The internal LocalTimeStamp, ObjId
 * and Changeset fields are not public, so the XML serializer leaves them out.
 */
using System;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// This is the class that represents a revision in the output for scripting.
    /// </summary>
    [XmlTypeAttribute(TypeName = "Revision")]
    public class RevisionDisplay
    {
        [XmlElementAttribute(Order = 1)]
        public string RevisionSpec;
        [XmlElementAttribute(Order = 2)]
        public string Branch;
        [XmlElementAttribute(Order = 3)]
        public string CreationDate;
        [XmlElementAttribute(Order = 4)]
        public string RevisionType;
        [XmlElementAttribute(Order = 5)]
        public string ChangesetNumber;
        [XmlElementAttribute(Order = 6)]
        public string Owner;
        [XmlElementAttribute(Order = 7)]
        public string Comment;
        [XmlElementAttribute(Order = 8)]
        public string Repository;
        /// <summary>
        /// Reading returns the display form of the raw Server field. Deserializing stores the
        /// incoming value into Server as given.
        /// </summary>
        [XmlElementAttribute("Server", Order = 9)]
        public string ServerForDisplay
        {
            get
            {
                return ResolveServer.ToDisplayString(Server);
            }
            set
            {
                Server = value;
            }
        }
        /// <summary>
        /// Returns null when no spec is set. Otherwise it builds a spec with the same name and the
        /// display form of its server, without assigning to RepositorySpec.
        /// </summary>
        [XmlElementAttribute("RepositorySpec", Order = 10)]
        public RepositorySpec RepositorySpecForDisplay
        {
            get
            {
                return RepositorySpec == null ? null : RepositorySpec.BuildFromNameAndResolvedServer(
                    RepositorySpec.Name, ResolveServer.ToDisplayString(RepositorySpec.Server));
            }
            set
            {
                RepositorySpec = value;
            }
        }
        [XmlElementAttribute(Order = 11)]
        public string DataStatus;
        [XmlElementAttribute(Order = 12)]
        public string ItemPathOrSpec;
        [XmlElementAttribute(Order = 13)]
        public string ItemId;
        [XmlElementAttribute(Order = 14)]
        public string Size;
        [XmlElementAttribute(Order = 15)]
        public string Hash;
        [XmlElementAttribute(Order = 16)]
        public string HashAlgorithm;
        /// <summary>
        /// Filled by BuildRevisionDisplay and excluded from XML, so only the display-converted
        /// forms above are written.
        /// </summary>
        [XmlIgnoreAttribute]
        public string Server;
        [XmlIgnoreAttribute]
        public RepositorySpec RepositorySpec;
        internal DateTime LocalTimeStamp;
        internal long ObjId;
        internal long Changeset;

        /// <summary>
        /// Localized labels for a revision's data availability, loaded when the type's static
        /// fields are initialized. Any value other than Available, Archived or Purged maps to
        /// UNKNOWN.
        /// </summary>
        internal class DataStatusType
        {
            public static string AVAILABLE = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.HistoryRevisionDataStatusAvailable);
            public static string ARCHIVED = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.HistoryRevisionDataStatusArchived);
            public static string PURGED = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.HistoryRevisionDataStatusPurged);
            public static string UNKNOWN = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.HistoryRevisionDataStatusUnknown);

            public static string GetString(HistoryRevision.DataAvailability type)
            {
                switch (type)
                {
                    case HistoryRevision.DataAvailability.Available:
                        return AVAILABLE;
                    case HistoryRevision.DataAvailability.Archived:
                        return ARCHIVED;
                    case HistoryRevision.DataAvailability.Purged:
                        return PURGED;
                    default:
                        return UNKNOWN;
                }
            }
        }

        /// <summary>
        /// Fills a regular revision record. The spec joins item name and changeset, so item
        /// "/src/a.c" at changeset 42 gives "/src/a.c#cs:42". ChangesetNumber shows "CO" for a
        /// checked-out revision, while Changeset still keeps the number.
        /// </summary>
        internal static RevisionDisplay GetRevisionDiplay(HistoryRevision historyRevision, RepositorySpec repSpec, string itemName, string itemId, string branch)
        {
            RevisionDisplay display = BuildRevisionDisplay(historyRevision, repSpec);
            display.RevisionSpec = string.Format("{0}#cs:{1}", itemName, historyRevision.ChangeSet);
            display.Branch = branch;
            display.RevisionType = StringItemType.GetItemType(historyRevision.Type);
            display.Changeset = historyRevision.ChangeSet;
            display.ChangesetNumber = historyRevision.InCheckOut ? "CO" : historyRevision.ChangeSet.ToString();
            display.DataStatus = RevisionDisplay.DataStatusType.GetString(historyRevision.DataStatus);
            display.ItemPathOrSpec = itemName;
            display.ItemId = itemId;
            display.Size = historyRevision.Size.ToString();
            // The hash bytes are always Base64-encoded, but the algorithm name is filled in only
            // when the hash is not empty.
            display.Hash = Convert.ToBase64String(historyRevision.Hash.Hash);
            display.HashAlgorithm = historyRevision.Hash.IsEmpty ? string.Empty : HashAlgorithmTypeDisplay.GetDisplayName(historyRevision.Hash.HashAlgorithm);
            return display;
        }

        /// <summary>
        /// For a move, the Branch column carries the localized move text with the source and
        /// destination paths. The changeset comes from DstDirRev, and type and data status are left
        /// blank.
        /// </summary>
        internal static RevisionDisplay GetMovedRevisionDiplay(MoveRealizationInfo moveInfo, RepositorySpec repSpec, string itemName)
        {
            RevisionDisplay display = BuildRevisionDisplay(moveInfo, repSpec);
            display.RevisionSpec = string.Format("{0}#cs:{1}", itemName, moveInfo.DstDirRev.Changeset);
            display.Branch = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ItemMoveInfo),
                moveInfo.SrcCmPath,
                moveInfo.DstCmPath);
            display.RevisionType = string.Empty;
            display.ChangesetNumber = moveInfo.DstDirRev.Changeset.ToString();
            display.Changeset = moveInfo.DstDirRev.Changeset;
            display.DataStatus = string.Empty;
            return display;
        }

        /// <summary>
        /// Same layout as a move: the Branch column holds the localized removed-item text and the
        /// changeset comes from DirRev.
        /// </summary>
        internal static RevisionDisplay GetRemovedRevisionDiplay(RemovedRealizationInfo removedInfo, RepositorySpec repSpec, string itemName)
        {
            RevisionDisplay display = BuildRevisionDisplay(removedInfo, repSpec);
            display.RevisionSpec = string.Format("{0}#cs:{1}", itemName, removedInfo.DirRev.Changeset);
            display.Branch = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ItemIsRemoved),
                removedInfo.CmPath);
            display.RevisionType = string.Empty;
            display.ChangesetNumber = removedInfo.DirRev.Changeset.ToString();
            display.Changeset = removedInfo.DirRev.Changeset;
            display.DataStatus = string.Empty;
            return display;
        }

        /// <summary>
        /// Sets the fields common to all three kinds; the owner is resolved to a name on the spec's
        /// server. Item fields start as empty strings and Size as "0", so move and removal records,
        /// which don't overwrite them, still carry values.
        /// </summary>
        private static RevisionDisplay BuildRevisionDisplay(RepObjectInfo repObj, RepositorySpec repSpec)
        {
            RevisionDisplay display = new RevisionDisplay();
            display.CreationDate = XmlOutputSerializer.DateToString(repObj.LocalTimeStamp);
            display.Owner = UserInfo.Get().GetNameFromSeidOnServer(repSpec.Server, repObj.Owner);
            display.Comment = repObj.Comment;
            display.Repository = repSpec.Name;
            display.Server = repSpec.Server;
            display.RepositorySpec = repSpec;
            display.LocalTimeStamp = repObj.LocalTimeStamp;
            display.ObjId = repObj.Id;
            display.ItemPathOrSpec = string.Empty;
            display.ItemId = string.Empty;
            display.Size = "0";
            display.Hash = string.Empty;
            display.HashAlgorithm = string.Empty;
            return display;
        }
    }
}
