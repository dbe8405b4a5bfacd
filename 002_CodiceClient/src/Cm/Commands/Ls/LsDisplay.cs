/*
 * Collects ls results and emits them only when FlushOutput is called, either as XML or as one
 * formatted text line per item. Callers pass LsDisplayObject values to AppendToBuffer. It turns
 * each one into an all-string LsDisplayGenericObject according to its status (not loaded,
 * controlled or private) and stores it in mLsResults. FlushOutput then serialises the whole buffer
 * through XmlOutputSerializer when XML output is configured. Otherwise it pads every Location to a
 * common width and sends each item through string.Format with mFormat to the notifier. Nothing is
 * printed before FlushOutput, so it must follow the last AppendToBuffer call.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.CM.Client.Differences;

namespace Codice.Client.Cm.Commands.Ls
{
    internal partial class LsDisplay
    {
        /// <summary>
        /// format is a composite format string with numeric placeholders, in the form
        /// LsFormatter.GetFormatString produces; the buffer starts empty.
        /// </summary>
        internal LsDisplay(
            string format,
            ICmdNotifier cmdNotifier,
            XmlOutputConfig xmlOuputConfig)
        {
            mFormat = format;
            mCmdNotifier = cmdNotifier;
            mXmlOutputConfig = xmlOuputConfig;

            mLsResults = new LsDisplayGenericObjects();
        }

        internal void AppendToBuffer(LsDisplayObject displayObject)
        {
            mLsResults.LsItems.Add(GetDisplayGenericObject(displayObject));
        }

        /// <summary>
        /// Argument positions are the placeholder indices: 0 is Size, 5 Name, 7 CurrentPath and 25
        /// HashAlgorithm, matching the table in LsFormatter.InitPairs. Reordering either side
        /// changes what each placeholder prints, and a format that references an index above 25
        /// makes string.Format throw FormatException.
        /// </summary>
        void NotifyMessage(LsDisplayGenericObject lsResult)
        {
            string message = string.Format(
                mFormat, lsResult.Size, lsResult.Date, lsResult.Type, lsResult.Location,
                lsResult.Checkout, lsResult.Name, lsResult.Changeset, lsResult.CurrentPath,
                lsResult.Repository, lsResult.Owner, lsResult.FormattedSize, lsResult.RevId,
                lsResult.ParentRevId, lsResult.ItemId, lsResult.BrId, lsResult.RepId, lsResult.Server,
                lsResult.SymlinkTarget, lsResult.Hash, lsResult.Chmod, lsResult.WkPath, lsResult.Branch,
                lsResult.NewLocation, lsResult.Guid, lsResult.ItemGuid, lsResult.HashAlgorithm);
            mCmdNotifier.NotifyMessage(message);
        }

        /// <summary>
        /// The XML branch skips the Location padding, since Location is excluded from XML.
        /// </summary>
        internal void FlushOutput()
        {
            if (BaseCommands.XmlOutputSerializer.IsXmlOutput(mXmlOutputConfig))
                BaseCommands.XmlOutputSerializer.Serialize(
                    mXmlOutputConfig, mLsResults);
            else
                FlushNonXmlOutput();
        }

        /// <summary>
        /// Name, paths and the permission string are filled for every status; any status other than
        /// NotLoaded or Controlled is handled as private.
        /// </summary>
        LsDisplayGenericObject GetDisplayGenericObject(LsDisplayObject displayObject)
        {
            LsDisplayGenericObject result = new LsDisplayGenericObject();
            result.Name = displayObject.Name;
            result.CurrentPath = displayObject.CurrentPath;
            result.WkPath = displayObject.WorkspacePath;
            result.Chmod = FSProtectionConverter.GetUnixPermissionsString(
                displayObject.Chmod);

            if (displayObject.Status == LsDisplayItemStatus.NotLoaded)
            {
                FillNotLoaded(displayObject, result);
                return result;
            }

            if (displayObject.Status == LsDisplayItemStatus.Controlled)
            {
                FillControlled(displayObject, result);
                return result;
            }

            FillPrivate(displayObject, result);
            return result;
        }

        /// <summary>
        /// A not-loaded item only gets a Type tag and the default location; every other field keeps
        /// the defaults of LsDisplayGenericObject, so sizes and ids print as empty strings.
        /// </summary>
        void FillNotLoaded(
            LsDisplayObject displayObject, LsDisplayGenericObject lsResult)
        {
            lsResult.Type = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletedTag);
            lsResult.Location = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DefaultLocation);
        }

        /// <summary>
        /// Fills the revision, branch and repository fields of a controlled item; its location is
        /// the default one.
        /// </summary>
        void FillControlled(
            LsDisplayObject displayObject,
            LsDisplayGenericObject lsResult)
        {
            // RevInfo must be non-null here; NodePrinter sends items without a revision through
            // the NotLoaded status instead.
            Codice.CM.Common.RevisionInfo revInfo = displayObject.RevInfo;

            lsResult.Date = revInfo.LocalTimeStamp;
            // An explicit Type wins; the controlled paths in NodePrinter leave it null, so the
            // revision's type name is used.
            lsResult.Type = displayObject.Type ?? Codice.CM.Common.SEnumRevisionType.GetString(revInfo.Type);
            lsResult.Size = revInfo.Size.ToString();
            lsResult.FormattedSize = BaseServices.GetFileSizeStr(revInfo.Size);
            lsResult.Changeset = revInfo.ChangesetToString();
            lsResult.Checkout = revInfo.CheckedOut ? Codice.CM.Common.Constants.REVNO_CO : string.Empty;
            lsResult.Location = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DefaultLocation);
            lsResult.RevId = revInfo.Id.ToString();
            lsResult.ParentRevId = revInfo.ParentId.ToString();
            lsResult.ItemId = revInfo.ItemId.ToString();
            lsResult.BrId = revInfo.BranchId.ToString();
            lsResult.RepId = revInfo.RepId.ToString();
            // Hash bytes are shown as Base64; an empty hash leaves both Hash and HashAlgorithm
            // blank.
            lsResult.Hash = revInfo.Hash.IsEmpty ? string.Empty : System.Convert.ToBase64String(revInfo.Hash.Hash);
            lsResult.HashAlgorithm = revInfo.Hash.IsEmpty ? string.Empty : revInfo.Hash.HashAlgorithm.ToString();
            lsResult.Guid = displayObject.Guid.ToString();
            lsResult.ItemGuid = displayObject.ItemGuid.ToString();

            if (displayObject.BrInfo != null)
                lsResult.Branch = displayObject.BrInfo.BranchName;

            // Without a repository spec, Repository, Server and Owner stay empty; the owner is
            // resolved to a name against the spec's server.
            if (displayObject.RepSpec != null)
            {
                lsResult.Repository = displayObject.RepSpec.Name;
                lsResult.Server = displayObject.RepSpec.Server;
                lsResult.Owner = Codice.Client.Common.UserInfo.Get().GetNameFromSeidOnServer(
                    displayObject.RepSpec.Server, revInfo.Owner);
            }

            // The " -> " prefix is part of the value, so the symlinktarget placeholder needs no
            // separator of its own in the format.
            if (displayObject.SymlinkTarget != null)
                lsResult.SymlinkTarget = " -> " + displayObject.SymlinkTarget;
        }

        void FillPrivate(
            LsDisplayObject displayObject,
            LsDisplayGenericObject lsResult)
        {
            lsResult.Date = displayObject.Date;
            lsResult.Type = displayObject.Type;
            // Only private items set Status; it appears in XML output but has no placeholder in
            // the text format.
            lsResult.Status = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PrivateTag);
            lsResult.Size = displayObject.Size.ToString();
            lsResult.FormattedSize = BaseServices.GetFileSizeStr(displayObject.Size);
            lsResult.Location = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LocationPrivate);
            if (displayObject.SymlinkTarget != null)
                lsResult.SymlinkTarget = " -> " + displayObject.SymlinkTarget;
        }

        void FlushNonXmlOutput()
        {
            int locationLength = GetMaxLocationLength();
            // Doubled braces escape to literal braces: with a longest location of 7 characters
            // this yields "{0,-7}", which left-aligns a 3-character location and pads it with 4
            // trailing spaces.
            string locationFormat = string.Format("{{0,-{0}}}", locationLength);
            foreach (LsDisplayGenericObject lsResult in mLsResults.LsItems)
            {
                lsResult.Location = string.Format(locationFormat, lsResult.Location);
                NotifyMessage(lsResult);
            }
        }

        /// <summary>
        /// Returns 0 for an empty buffer; Location is never null here because every Fill method
        /// sets it.
        /// </summary>
        int GetMaxLocationLength()
        {
            int maxLength = 0;
            foreach (LsDisplayGenericObject lsResult in mLsResults.LsItems)
            {
                if (lsResult.Location.Length > maxLength) maxLength = lsResult.Location.Length;
            }
            return maxLength;
        }

        LsDisplayGenericObjects mLsResults;
        string mFormat;

        Codice.Client.Commands.ICmdNotifier mCmdNotifier;
        XmlOutputConfig mXmlOutputConfig;
    }
}
