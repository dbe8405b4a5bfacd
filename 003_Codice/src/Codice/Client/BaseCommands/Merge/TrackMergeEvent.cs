/*
 * Reports merge conflicts to the event tracking service as usage events. A directory conflict
 * produces one event whose extra info names the conflict kind. The three file resolution entry
 * points each build a "resolution=..." string and pass it into FileConflict. There it is prefixed
 * with the file extension, and it also decides whether the event counts as a binary, semantic or
 * text conflict. The cloud organization and the event are handed to TrackEvent.Async as delegates,
 * so they are computed inside that call rather than here.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Common.EventTracking;
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.Client.BaseCommands.Merge
{
    public static class TrackMergeEvent
    {
        public static void DirectoryConflict(RepositorySpec repSpec, DirectoryConflict conflict)
        {
            TrackEvent.Async(
                EventType.Use,
                () => GetCloudOrganization.FromRepSpec(repSpec),
                () => GetDirectoryConflictEvent(conflict));
        }

        /// <summary>
        /// For a contents merge the resolution is extended with the text of the tracking info file,
        /// when that file is readable and not empty. This lets the event carry details such as the
        /// "tool=semantic" marker that GetEventName looks for.
        /// </summary>
        internal static void FileConflictMergeContributorsResolution(
            RepositorySpec repSpec, string path, EnumRevisionType fileType, string eventTrackingMergeInfoFile)
        {
            FileConflict(
                repSpec,
                path,
                fileType,
                GetCompleteMergeExtraInfo("resolution=merge", eventTrackingMergeInfoFile));
        }

        internal static void FileConflictKeepContributorResolution(
            RepositorySpec repSpec, string path, EnumRevisionType fileType, string resolution)
        {
            FileConflict(
                repSpec, path, fileType,
                string.Format("resolution={0}", resolution));
        }

        internal static void FileConflictConflictMarkersResolution(
            RepositorySpec repSpec, string path, EnumRevisionType fileType)
        {
            FileConflict(
                repSpec, path, fileType, "resolution=conflictmarkers");
        }

        static void FileConflict(
            RepositorySpec repSpec,
            string path,
            EnumRevisionType fileType,
            string mergeExtraInfo)
        {
            TrackEvent.Async(
                EventType.Use,
                () => GetCloudOrganization.FromRepSpec(repSpec),
                () => GetFileConflictEvent(path, fileType, mergeExtraInfo));
        }

        static EventWithExtraInfo GetDirectoryConflictEvent(
            Codice.CM.Common.Merge.DirectoryConflict conflict)
        {
            string extraInfo = "type=" + GetType(conflict);
            return new EventWithExtraInfo(
                EventName.PlasticDirectoryConflict, extraInfo);
        }

        static EventWithExtraInfo GetFileConflictEvent(
            string path, EnumRevisionType fileType,
            string mergeExtraInfo)
        {
            string fileExtension = Path.GetExtension(path);
            
            // Example: path "src/Main.cs" with "resolution=merge:tool=semantic" gives
            // "extension=.cs:resolution=merge:tool=semantic". A path without an extension yields
            // "extension=:..." because Path.GetExtension returns an empty string.
            string extraInfo = "extension=" + fileExtension + ":" + mergeExtraInfo;

            EventName eventName = GetEventName(fileType, mergeExtraInfo);

            return new EventWithExtraInfo(eventName, extraInfo);
        }

        static EventName GetEventName(EnumRevisionType fileType, string mergeExtraInfo)
        {
            // Binary files are checked first, so a binary file is reported as binary even when the
            // extra info mentions the semantic tool. The substring test is case-sensitive.
            if (fileType == EnumRevisionType.enBinaryFile)
                return EventName.PlasticBinaryFileConflict;

            if (mergeExtraInfo.Contains("tool=semantic"))
                return EventName.PlasticSemanticFileConflict;

            return EventName.PlasticTextFileConflict;
        }

        static string GetCompleteMergeExtraInfo(
            string resolution, string eventTrackingMergeInfoFile)
        {
            string mergeInfo = GetMergeInfo(eventTrackingMergeInfoFile);

            // A missing, unreadable or empty info file leaves just the resolution, e.g.
            // "resolution=merge". Otherwise the file text is appended after a colon.
            if (string.IsNullOrEmpty(mergeInfo))
                return resolution;

            return string.Format("{0}:{1}", resolution, mergeInfo);
        }

        static string GetMergeInfo(string eventTrackingMergeInfoFile)
        {
            // Any read failure is logged and turned into an empty string, so it does not propagate
            // out of the tracking call.
            try
            {
                return File.ReadAllText(eventTrackingMergeInfoFile);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read merge info from file '{0}': {1}",
                    eventTrackingMergeInfoFile, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return string.Empty;
            }
        }

        static string GetType(Codice.CM.Common.Merge.DirectoryConflict conflict)
        {
            // Each known directory conflict class maps to a fixed label. Any other class returns
            // an empty string, which gives the extra info "type=".
            if (conflict is EvilTwinConflict)
                return "EvilTwin";
            if (conflict is AddMoveConflict)
                return "AddMove";
            if (conflict is WritableXlinkConflict)
                return "WritableXlink";
            if (conflict is ReadonlyXlinkConflict)
                return "ReadonlyXlink";
            if (conflict is DivergentMoveConflict)
                return "DivergentMove";
            if (conflict is CycleMoveConflict)
                return "CycleMove";
            if (conflict is ChangeDeleteConflict)
                return "ChangeDelete";
            if (conflict is LoadedTwiceConflict)
                return "LoadedTwice";
            if (conflict is MoveSourceDeleteConflict)
                return "MoveSourceDelete";
            if (conflict is MoveDeleteConflict)
                return "MoveDelete";
            return string.Empty;
        }

        /// <summary>
        /// Logger used only by GetMergeInfo, to record failures to read the merge info file.
        /// </summary>
        private static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("TrackMergeEvent");
    }
}
