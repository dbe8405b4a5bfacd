/*
 * Reads a one-byte file state from a companion path, formed by appending '@0@state' to the file
 * path. A leading 0 byte is required, and the next byte is cast straight to VfsFileState; any
 * failure leaves the state Unknown.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.Common.VfsCommunication
{
    public static class GetVfsFileState
    {
        public static bool TryGet(
            string filePath,
            out VfsFileState vfsFileState)
        {
            vfsFileState = VfsFileState.Unknown;

            // Null or empty paths fail without any I/O or logging.
            if (string.IsNullOrEmpty(filePath))
                return false;

            try
            {
                using (FileStream fs = new FileStream(
                    filePath + "@0@state",
                    FileMode.Open,
                    FileAccess.Read))
                {
                    if (fs.ReadByte() != 0)
                        return false;

                    // The byte is cast without a range check, so any value is accepted as a
                    // VfsFileState.
                    vfsFileState = (VfsFileState)((byte)fs.ReadByte());
                    return true;
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error retrieving the VFS state for '{0}': {1}" + Environment.NewLine +
                    "{2}",
                    filePath,
                    e.Message,
                    e.StackTrace);

                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("VfsCommunication");
    }
}
