/*
 * Static label operations. Delete, rename and edit-comment start from a label spec string and
 * resolve it with SpecGenerator and SpecResolver against the given repository. They then act
 * through the marker handler of the server that hosts the label's own repository, or through
 * UpdateObjectComment for comments. LabelChangeset applies an existing label id to a changeset and
 * can default to the workspace's loaded changeset. In the spec-based methods, each failed parse or
 * lookup throws a CmException whose key names the failure.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;


namespace Codice.Client.BaseCommands
{
    public static class Labeler
    {
		public static void DeleteLabel(
            RepositoryInfo repInfo, string labelSpecStr, IUnityOrgResolver unityOrgResolver)
		{
			SpecGenerator sg = new SpecGenerator();

			// Null here means the text did not parse as a label spec.
			MarkerSpec lbSpec = sg.GenMarkerSpec(false, labelSpecStr, unityOrgResolver);

			if (lbSpec == null)
				throw new CmException("INCORRECT_LB_CLIENT_SPEC", labelSpecStr);

			SpecResolver sr = new SpecResolver(repInfo);

			// The label's repository, not repInfo, supplies the server and repository id that the
			// delete is sent to.
			RepositoryInfo lbSpecRepInfo = sr.GetRepInfo(lbSpec.repSpec);

			if (lbSpecRepInfo == null)
			{
				throw new CmException("NO_REP_FOR_CLIENT_SPEC", labelSpecStr,
					"lb:BL001@rep:default@localhost:8084");
			}

			long lbId = sr.GetObjectIdFromSpec(lbSpec);

			// -1 is the resolver's not-found value for the label id.
			if (lbId == -1)
					throw new CmException("LB_NOT_FOUND", labelSpecStr);

            CmConnection.Get().GetMarkerHandler(lbSpecRepInfo.Server).DeleteMarker(
                lbSpecRepInfo.Id, lbId);
		}

        public static bool LabelChangeset(
            ICmdNotifier cmdNotifier, RepositorySpec repSpec, WorkspaceInfo wkInfo, 
            long mkId, long csetId)
        {
            // Workspace checks run only when a workspace is given; otherwise csetId is used
            // exactly as passed.
            if (wkInfo != null)
            {
                IWorkspaceTreeHandler wkTreeHandler =
                    CmConnection.Get().GetWorkspaceTreeHandler();

                // Labeling is refused while the workspace has pending changes.
                if (wkTreeHandler.HasChanges(wkInfo))
                {
                    throw new CmClientException("WORKSPACE_WITH_CHANGES_APPLING_LABEL");
                }

                // -1 asks for the workspace's loaded changeset, which is read only after the
                // workspace passes the standard command check.
                if (csetId == -1)
                {
                    ApplicableWorkspaceCommandsChecker.CheckCommand(
                        wkInfo, WorkspaceCommandType.Standard);
                    csetId = wkTreeHandler.GetLoadedChangeset(wkInfo);
                }
            }

            SpecResolver specResolver = new SpecResolver();
            RepositoryInfo repInfo = specResolver.GetRepInfo(repSpec);
            // The marker handler is chosen by repSpec.Server, while the repository id comes from
            // the resolved repInfo.
            CmConnection.Get().GetMarkerHandler(repSpec.Server).MarkChangeset(
                repInfo.Id, mkId, csetId);

            if (cmdNotifier != null)
            {
                // The notifier is optional, and the changeset id goes into the localized message
                // and, as text, into the element slot.
                Notify(cmdNotifier, false,
                       BaseCommandsLocalization.GetString(
                           BaseCommandsLocalization.Name.CmdMsgLabelCorrectlyLabeled,
                           csetId), csetId.ToString());
            }

            // The method returns true on every path that reaches this point; failures surface as
            // exceptions.
            return true;
        }

        /// <summary>
        /// Resolves the spec the same way DeleteLabel does, then delegates to the id-based
        /// overload. It returns 0 on success and throws otherwise.
        /// </summary>
        public static int RenameLabel(
            RepositoryInfo repInfo, string labelSpec, string newName, IUnityOrgResolver unityOrgResolver)
		{
			SpecGenerator sg = new SpecGenerator();

			MarkerSpec lbSpec = sg.GenMarkerSpec(false, labelSpec, unityOrgResolver);

			if (lbSpec == null)
			{
                throw new CmException("INCORRECT_LB_CLIENT_SPEC", labelSpec);
			}

			SpecResolver sr = new SpecResolver(repInfo);

			RepositoryInfo lbSpecRepInfo = sr.GetRepInfo(lbSpec.repSpec);

			if (lbSpecRepInfo == null)
			{
                throw new CmException("NO_REP_FOR_CLIENT_SPEC", labelSpec,
					"lb:BL001@rep:default@localhost:8084");
			}

			long lbId = sr.GetObjectIdFromSpec(lbSpec);

			if (lbId == -1)
			{
				throw new CmException("LB_NOT_FOUND", labelSpec);
			}

			RenameLabel(lbSpecRepInfo, lbId, newName);

			return 0;
		}

		/// <summary>
		/// Applies the same length and label-name checks used when creating a label, renames, then
		/// reads the marker back so the caller gets its stored state.
		/// </summary>
		public static CM.Common.MarkerInfo RenameLabel(
            RepositoryInfo lbSpecRepInfo, long lbId, string newName)
		{
			ArgumentsCheck.CheckFieldSize(newName,
				LocalizedField.GetMkNameField(), 100);
			ArgumentsCheck.CheckLabelName(newName,
				LocalizedField.GetMkNameField());

            CM.Interfaces.IMarkerHandler lbHandler =
                CmConnection.Get().GetMarkerHandler(lbSpecRepInfo.Server);

			lbHandler.RenameMarker(lbSpecRepInfo.Id, lbId, newName);

			return lbHandler.GetMarkerInfo(lbSpecRepInfo.Id, lbId);
		}

        public static void EditLabelComment(
            RepositoryInfo repInfo, string labelSpec, string newComment, IUnityOrgResolver unityOrgResolver)
		{
			SpecGenerator sg = new SpecGenerator();

			MarkerSpec lbSpec = sg.GenMarkerSpec(false, labelSpec, unityOrgResolver);

			if (lbSpec == null)
                throw new CmException("INCORRECT_LB_CLIENT_SPEC", labelSpec);

			SpecResolver sr = new SpecResolver(repInfo);

			RepositoryInfo lbSpecRepInfo = sr.GetRepInfo(lbSpec.repSpec);

            if (lbSpecRepInfo == null)
            {
                throw new CmException("NO_REP_FOR_CLIENT_SPEC", labelSpec,
                    "lb:BL001@rep:default@localhost:8084");
            }

            // Unlike delete and rename, this fetches the whole MarkerInfo, which
            // UpdateObjectComment receives. Null means the label was not found.
            MarkerInfo lbInfo = (MarkerInfo)sr.GetObjectInfoFromSpec(lbSpec);
            
            if (lbInfo == null)
                throw new CmException("LB_NOT_FOUND", labelSpec);

            UpdateObjectComment.Update(lbSpecRepInfo, lbInfo, newComment);
		}

        /// <summary>
        /// Sends the message as text and also as an object array holding the error flag, the
        /// message and the element, in that order.
        /// </summary>
        static void Notify(
            ICmdNotifier cmdNotifier, bool bError, string msg, string element)
        {
            cmdNotifier.NotifyMessage(msg);
            cmdNotifier.DisplayObject(new object[] { bError, msg, element });
        }
    }
}
