/*
 * Changes a workspace's selector through the given handler while a marker file named by
 * SET_SELECTOR_DONT_UPDATE_FILENAME exists in the workspace config folder.
 */
using System;
using System.IO;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.CM.WorkspaceServer
{
    public static class SetDynamicWkSelector
    {
        public static WorkspaceSelector WithoutUpdate(
            WorkspaceInfo wkInfo, string selectorText, ISelectorHandler selectorHandler)
        {
            String setWkSelDontUpdateCfgFilePath =
                WorkspaceConfigFile.GetWkConfigFile(wkInfo, SET_SELECTOR_DONT_UPDATE_FILENAME);

            try
            {
                // The marker exists only while SetSelector runs. The finally block deletes it even
                // when SetSelector throws, and a marker left over from earlier is reused and then
                // deleted.
                if (!File.Exists(setWkSelDontUpdateCfgFilePath))
                    File.Create(setWkSelDontUpdateCfgFilePath).Dispose();

                return selectorHandler.SetSelector(wkInfo, selectorText);
            }
            finally
            {
                if (File.Exists(setWkSelDontUpdateCfgFilePath))
                    File.Delete(setWkSelDontUpdateCfgFilePath);
            }
        }

        const string SET_SELECTOR_DONT_UPDATE_FILENAME = "plastic.setselectordontupdate";
    }
}
