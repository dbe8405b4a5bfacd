/*
 * Manages cloud drive workspaces: creating, deleting, renaming, listing, finding by path and
 * moving them. All of these are backed by the "clouddrive.workspaces" config file and a
 * WorkspaceCache built over it. Get builds the single instance on first use. Most interface
 * methods forward to WorkspaceOperations together with that cache, while listing reads the data
 * store directly instead of the cache.
 */
namespace Codice.CM.WorkspaceServer
{
    public class CloudDriveWorkspaceHandler : Codice.Client.Commands.ICloudDriveWorkspaceHandler
    {
        /// <summary>
        /// The cache loads its workspaces from the same file through GetCloudDriveWorkspaces, so
        /// both views read one source.
        /// </summary>
        public static CloudDriveWorkspaceHandler Get()
        {
            if (mInstance == null)
            {
                string filePath = Codice.Utils.ConfigFileLocation.GetConfigFilePath(
                    "clouddrive.workspaces");

                mInstance = new CloudDriveWorkspaceHandler(
                    filePath,
                    WorkspaceCache.Build(filePath, new GetCloudDriveWorkspaces(),
                                         Codice.CM.Common.WorkspaceInfo.WorkspaceType.CloudDrive));
            }

            return mInstance;
        }

        private CloudDriveWorkspaceHandler(
            string cloudDrivesFilePath,
            WorkspaceCache cloudDrivesCache)
        {
            mCloudDrivesFilePath = cloudDrivesFilePath;
            mCloudDrivesCache = cloudDrivesCache;
        }

        Codice.CM.Common.WorkspaceInfo Codice.Client.Commands.ICloudDriveWorkspaceHandler.CreateCloudDriveWorkspace(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            bool shouldSetDefaultSelector)
        {
            // A workspace not flagged as cloud drive is rejected before anything is created.
            if (!wkInfo.IsCloudDrive)
                throw new System.Exception(
                    "The workspace to create should be set as cloud drive.");

            bool wasAdded;
            // wasAdded is discarded; the caller only gets the resulting workspace.
            return WorkspaceOperations.CreateWorkspace(
                wkInfo,
                shouldSetDefaultSelector,
                mCloudDrivesCache,
                true,
                out wasAdded);
        }

        void Codice.Client.Commands.ICloudDriveWorkspaceHandler.DeleteCloudDriveWorkspace(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            bool bKeepMetadata)
        {
            WorkspaceOperations.DeleteWorkspace(wkInfo, bKeepMetadata, mCloudDrivesCache);
        }

        void Codice.Client.Commands.ICloudDriveWorkspaceHandler.RenameCloudDriveWorkspace(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            string newName)
        {
            WorkspaceOperations.RenameWorkspace(wkInfo, newName, mCloudDrivesCache);
        }

        System.Collections.Generic.List<Codice.CM.Common.WorkspaceInfo>
            Codice.Client.Commands.ICloudDriveWorkspaceHandler.GetCloudDriveWorkspaceList()
        {
            // Reads the file through the data store on every call instead of using
            // mCloudDrivesCache.
            return WorkspaceDataStore.Get().GetCloudDriveWorkspaces(
                mCloudDrivesFilePath, WorkspaceConfigFile.GetCloudDriveWkConfigPath);
        }

        Codice.CM.Common.WorkspaceInfo Codice.Client.Commands.ICloudDriveWorkspaceHandler
            .GetCloudDriveWorkspaceFromPath(string path)
        {
            // An empty path is rejected before the cache lookup.
            Codice.CM.Common.CmAssert.CheckForEmptyStringParam(path);
            return mCloudDrivesCache.FindWorkspaceForPathOnCache(path);
        }

        Codice.CM.Common.WorkspaceInfo Codice.Client.Commands.ICloudDriveWorkspaceHandler.
            ChangeCloudDriveWorkspaceLocation(
            Codice.CM.Common.WorkspaceInfo wkInfo, string newPath)
        {
            return WorkspaceOperations.ChangeWorkspaceLocation(
                wkInfo, newPath, mCloudDrivesCache, true);
        }

        static CloudDriveWorkspaceHandler mInstance;

        readonly string mCloudDrivesFilePath;
        readonly WorkspaceCache mCloudDrivesCache;

        /// <summary>
        /// Lets WorkspaceCache reload the list from a given file using the same data-store call as
        /// the listing method.
        /// </summary>
        class GetCloudDriveWorkspaces : WorkspaceCache.IGetWorkspaces
        {
            public System.Collections.Generic.List<Codice.CM.Common.WorkspaceInfo> Get(string filePath)
            {
                return WorkspaceDataStore.Get().GetCloudDriveWorkspaces(
                    filePath, WorkspaceConfigFile.GetCloudDriveWkConfigPath);
            }
        }
    }
}
