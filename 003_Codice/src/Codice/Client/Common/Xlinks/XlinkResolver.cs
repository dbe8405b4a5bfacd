/*
 * Turns an xlink's possibly relative repository reference and its changeset GUID into a concrete
 * repository and changeset id, using the parent repository to fill in the relative parts. One
 * shared instance is handed out by Get. Repositories are resolved through
 * RepositorySpecResolverProvider and changesets through ChangesetGuidResolverProvider. A
 * ClientXlink that already carries a changeset id other than -1 is answered without any lookup.
 * ConvertXlinkToClientXlink combines both steps to build a ClientXlink whose repository spec and
 * changeset id are already resolved.
 */
using System;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;


namespace Codice.Client.Common.Xlinks
{
    public class XlinkResolver : IXlinkResolver
    {
        XlinkResolver()
        {
        }

        /// <summary>
        /// The instance is created on the first call and reused by every call after it.
        /// </summary>
        public static XlinkResolver Get()
        {
            if (mInstance == null)
                mInstance = new XlinkResolver();

            return mInstance;
        }

        public RepositoryInfo GetRepositoryInfo(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            if (HasValidRepositorySpec(xlink))
            {
                return GetRepInfo(xlink.RepSpec);
            }

            // When both server and repository are relative, the parent repository is returned as
            // it is, with no resolver call. A mix of relative and absolute parts builds a new spec
            // instead.
            if (xlink.RelativeServer && xlink.RelativeRepository)
            {
                return parentRepInfo;
            }

            return GetRepInfo(BuildSolvedRepositorySpec(xlink, parentRepInfo));
        }

        public RepositoryInfo GetRepositoryInfo(
            Xlink xlink, RepositorySpec parentRepSpec)
        {
            return GetRepInfo(
                GetValidRepositorySpec(xlink, parentRepSpec));
        }

        public long GetChangesetId(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            long csetId;
            // A ClientXlink whose id is -1 has no id yet, so the GUID is resolved in the xlink's
            // repository.
            if (TryGetClientXlinkChangesetId(xlink, out csetId))
            {
                return csetId;
            }

            RepositoryInfo repInfo = GetRepositoryInfo(xlink, parentRepInfo);
            return GetChangesetId(repInfo, xlink.ChangesetGuid);
        }

        public long GetChangesetId(
            Xlink xlink, RepositorySpec parentRepSpec)
        {
            long csetId;
            if (TryGetClientXlinkChangesetId(xlink, out csetId))
            {
                return csetId;
            }

            RepositoryInfo repInfo = GetRepositoryInfo(xlink, parentRepSpec);
            return GetChangesetId(repInfo, xlink.ChangesetGuid);
        }

        public long GetChangesetId(
            RepositoryInfo repInfo, Xlink xlink)
        {
            long csetId;
            if (TryGetClientXlinkChangesetId(xlink, out csetId))
            {
                return csetId;
            }

            return GetChangesetId(
                repInfo, xlink.ChangesetGuid);
        }

        public long GetChangesetId(
            RepositoryInfo repInfo, Guid csetGuid)
        {
            return ChangesetGuidResolverProvider.Get().
                GetChangesetId(repInfo, csetGuid);
        }

        public ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            // An existing ClientXlink is returned as the same object rather than a clone, so any
            // change to the result affects the caller's xlink.
            if (xlink is ClientXlink)
                return (ClientXlink)xlink;

            // The clone gets a spec with its relative parts replaced by the parent's values, plus
            // a changeset id resolved from its GUID.
            ClientXlink clientXlink = ClientXlink.Clone(xlink);
            clientXlink.RepSpec = GetValidRepositorySpec(xlink, parentRepInfo);
            clientXlink.ChangesetId = GetChangesetId(xlink, parentRepInfo);
            return clientXlink;
        }

        public ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositorySpec parentRepSpec)
        {
            if (xlink is ClientXlink)
                return (ClientXlink)xlink;

            ClientXlink clientXlink = ClientXlink.Clone(xlink);
            clientXlink.RepSpec = GetValidRepositorySpec(xlink, parentRepSpec);
            clientXlink.ChangesetId = GetChangesetId(xlink, parentRepSpec);
            return clientXlink;
        }

        /// <summary>
        /// A spec counts as usable directly when it is not relative at all, or when the xlink is a
        /// ClientXlink, whose spec ConvertXlinkToClientXlink has already resolved.
        /// </summary>
        public bool HasValidRepositorySpec(Xlink xlink)
        {
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
                return true;

            return xlink is ClientXlink;
        }

        public RepositorySpec GetValidRepositorySpec(
            Xlink xlink, RepositorySpec parenRepSpec)
        {
            if (HasValidRepositorySpec(xlink))
                return xlink.RepSpec;

            return BuildSolvedRepositorySpec(
                xlink, parenRepSpec.Name, parenRepSpec.Server);
        }

        public RepositorySpec GetValidRepositorySpec(
            Xlink xlink, RepositoryInfo parentRepInfo)
        {
            if (HasValidRepositorySpec(xlink))
                return xlink.RepSpec;

            return BuildSolvedRepositorySpec(
                xlink, parentRepInfo.Name, parentRepInfo.Server);
        }

        RepositorySpec BuildSolvedRepositorySpec(Xlink xlink, RepositoryInfo parentRepInfo)
        {
            return BuildSolvedRepositorySpec(
                xlink, parentRepInfo.Name, parentRepInfo.Server);
        }

        /// <summary>
        /// Each relative flag picks the parent's value for that part. For example, RelativeServer
        /// true with RelativeRepository false gives the xlink's own repository name on the parent's
        /// server.
        /// </summary>
        RepositorySpec BuildSolvedRepositorySpec(Xlink xlink, string parentRepName, string parentRepServer)
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(
                   xlink.RelativeRepository ? parentRepName : xlink.RepSpec.Name,
                   xlink.RelativeServer ? parentRepServer : xlink.RepSpec.Server);
        }

        /// <summary>
        /// csetId is left at -1 whenever the method returns false.
        /// </summary>
        bool TryGetClientXlinkChangesetId(Xlink xlink, out long csetId)
        {
            csetId = -1;

            ClientXlink clientXlink = xlink as ClientXlink;
            if (clientXlink == null)
                return false;

            if (clientXlink.ChangesetId == -1)
                return false;

            csetId = clientXlink.ChangesetId;
            return true;
        }

        RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
        }

        /// <summary>
        /// The shared instance, created lazily by Get.
        /// </summary>
        static XlinkResolver mInstance;
    }
}
