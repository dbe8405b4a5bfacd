/*
 * Holds what a diff viewer needs for one comparison. There is an EntryData per side with file,
 * symbolic name, encoding, FsProtection and content. There are also viewer settings such as the
 * initial difference, scroll position, deletion flags, binary and text-only flags and the edit
 * path. From builds an instance from a MergeToolInfo by copying per-side file data and flags, and
 * it decides editability from where the right file lives.
 */
using System;
using System.IO;
using System.Text;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.CM.Client.Differences.Merge;

namespace Codice.CM.Client.Differences.Graphic
{
    public class EntryData
    {
        public string File;
        public string SymbolicName;
        public Encoding Encoding;
        public int FsProtection;

        public bool IsPurged;
        public bool IsFirstRevision;
        public string Content;
    }

    public class DiffViewerData
    {
        public EntryData Left;
        public EntryData Right;
        public string Extension;

        public string Message;

        public int InitialDifference = 0;
        public int InitialScrollPosition = 0;

        public bool DeleteLeftFile = false;
        public bool DeleteRightFile = false;
        public bool IsBinaryDiff = false;

        /// <summary>
        /// Editing is allowed exactly when PathForEdition is set, so assigning null turns it off.
        /// </summary>
        public bool IsEditable { get { return PathForEdition != null; } }
        public string PathForEdition;

        public bool IsTextModeOnlyDiff;

        public TrackEvent.Func<EventCloudOrganizationInfo> GetCloudOrganization;

        public DiffViewerData()
        {
            Left = new EntryData();
            Right = new EntryData();
        }

        public DiffViewerData(
            EntryData leftEntryInfo,
            EntryData rightEntryInfo)
        {
            Left = leftEntryInfo;
            Right = rightEntryInfo;
        }

        public static DiffViewerData From(
            MergeToolInfo mergetoolInfo)
        {
            DiffViewerData diffInfo = new DiffViewerData(
                BuildEntryData(mergetoolInfo.Left),
                BuildEntryData(mergetoolInfo.Right));
            diffInfo.IsTextModeOnlyDiff = mergetoolInfo.IsTextModeOnlyDiff;
            diffInfo.DeleteLeftFile = mergetoolInfo.DeleteLeftFile;
            diffInfo.DeleteRightFile = mergetoolInfo.DeleteRightFile;
            // The right file is editable only outside the system temp folder; a right file under
            // Path.GetTempPath leaves PathForEdition null, so IsEditable is false.
            diffInfo.PathForEdition = IsTmpFile(mergetoolInfo.Right.FileName) ? null : mergetoolInfo.Right.FileName;
            diffInfo.Extension = mergetoolInfo.GetFileExtension();

            return diffInfo;
        }

        static EntryData BuildEntryData(MergeFileInfo mergeFileInfo)
        {
            EntryData entryData = new EntryData();
            entryData.File = mergeFileInfo.FileName;
            entryData.SymbolicName = mergeFileInfo.SymbolicName;
            // Content starts empty here; From never fills it.
            entryData.Content = string.Empty;
            entryData.Encoding = mergeFileInfo.Encoding;
            entryData.FsProtection = mergeFileInfo.FsProtection;
            return entryData;
        }

        static bool IsTmpFile(string path)
        {
            // This is a plain prefix test, so a file at any depth below the temp directory
            // matches.
            return path.StartsWith(Path.GetTempPath());
        }
    }
}
