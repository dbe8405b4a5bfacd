/*
 * Stands in for a local binary file in the diff view. It writes a temporary text file of localized
 * lines giving a changeset label, the size, the owner and the last write time. Each temporary file
 * it creates is tracked and deleted by Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewLocalBinaryMetadataProvider
    {
        internal string Create(string path)
        {
            string result = BaseServices.GetTmpFilePath();
            // The path is tracked before anything is written, so Clear still deletes it if writing
            // later throws.
            mTmpFiles.Add(result);

            FileInfo fi = new FileInfo(path);

            // For a local file the changeset line gets this fixed label, the owner is the current
            // user, and the size and time come from the file on disk.
            WriteBinaryProperties(
                "CO", // NO_I18N
                fi.Length,
                UserInfo.Get().GetCurrentUserName(),
                fi.LastWriteTime,
                result);

            return result;
        }

        internal void Clear()
        {
            foreach (string tmpFile in mTmpFiles)
                BaseServices.DeleteTmpFile(tmpFile);

            mTmpFiles.Clear();
        }

        internal static void WriteBinaryProperties(
            string changeset,
            long size,
            string owner,
            DateTime timeStamp,
            string path)
        {
            // The false argument overwrites any existing content instead of appending to it.
            using (StreamWriter sw = new StreamWriter(path, false))
            {
                sw.WriteLine(String.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BinFileMetadataChangeset),
                    changeset));

                sw.WriteLine(String.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BinFileMetadataSize),
                    SizeConverter.ConvertToSizeString(size)));

                // The Created line is filled with the owner value.
                sw.WriteLine(String.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BinFileMetadataCreated),
                    owner));

                // The timestamp is formatted with the current culture's default format.
                sw.WriteLine(String.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BinFileMetadataModified),
                    timeStamp.ToString()));
            }
        }

        List<string> mTmpFiles = new List<string>();
    }
}
