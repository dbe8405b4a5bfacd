/*
 * Stores a workspace's identity as a three-line text file, plastic.workspace, in its config folder
 * and reads it back into a WorkspaceInfo with the caller's path. Writing overwrites the file.
 * Reading returns null when the file is missing or its content cannot be parsed.
 */
using System;
using System.IO;
using Codice.Utils;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    internal static partial class WorkspaceInfoDataStore
    {
        internal static void WriteWorkspaceInfo(WorkspaceInfo wkInfo)
        {
            WriteWorkspaceInfoToFile(
                wkInfo,
                WorkspaceConfigFile.InitWkConfigFile(wkInfo, "plastic.workspace"));
        }

        internal static void WriteWorkspaceInfoToFile(
            WorkspaceInfo wkInfo,
            string wkInfoFile)
        {
            // Passing false overwrites an existing file instead of appending to it.
            using (StreamWriter sw = new StreamWriter(wkInfoFile, false))
            {
                WriteWorkspaceInfo(sw, wkInfo);
            }
        }

        /// <summary>
        /// Writes the lines TryReadWorkspaceInfo reads: name, workspace GUID and type.
        /// </summary>
        static void WriteWorkspaceInfo(TextWriter writer, WorkspaceInfo wkInfo)
        {
            writer.WriteLine(wkInfo.Name);
            writer.WriteLine(wkInfo.Id.ToString());
            writer.WriteLine(wkInfo.Type.ToString());
        }

        internal static WorkspaceInfo ReadWorkspaceInfoFromMetadataFolder(
            string folder,
            string wkPath)
        {
            return ReadWorkspaceInfoFromFile(
                Path.Combine(folder, "plastic.workspace"),
                wkPath);
        }

        /// <summary>
        /// A missing file gives null without logging; parse errors are handled inside
        /// TryReadWorkspaceInfo.
        /// </summary>
        internal static WorkspaceInfo ReadWorkspaceInfoFromFile(string wkInfoFile, string wkPath)
        {
            if (!File.Exists(wkInfoFile))
                return null;

            using (StreamReader sr = new StreamReader(wkInfoFile))
            {
                return TryReadWorkspaceInfo(sr, wkPath);
            }
        }

        private static WorkspaceInfo TryReadWorkspaceInfo(TextReader reader, string wkPath)
        {
            try
            {
                string guid = reader.ReadLine();
                // The second line must be a GUID; a malformed or missing line throws and ends in
                // the catch, which returns null.
                Guid wkId = new Guid(reader.ReadLine());
                string wtTypeString = reader.ReadLine();

                WorkspaceInfo.WorkspaceType wkType = WorkspaceInfo.WorkspaceType.Standard;

                // A missing or empty third line defaults to Standard. Otherwise the name is parsed
                // case-insensitively, and an unknown name throws into the catch.
                if (!String.IsNullOrEmpty(wtTypeString))
                    wkType = (WorkspaceInfo.WorkspaceType)System.Enum.Parse(typeof(WorkspaceInfo.WorkspaceType), wtTypeString, true);

                return new WorkspaceInfo(guid, wkPath, wkId, wkType);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error reading wkInfo from {0}. {1}", wkPath, ex.Message);
                return null;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
