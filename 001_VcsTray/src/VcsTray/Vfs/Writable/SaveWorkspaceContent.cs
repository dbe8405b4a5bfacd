/*
 * Writes workspace content to a temporary file, then swaps it in, keeping the previous file as a
 * ".backup" copy. Example: for ws.bin it writes ws.bin.tmp, deletes any old ws.bin.backup, moves
 * ws.bin to ws.bin.backup, then renames the temporary file to ws.bin.
 */
using System.IO;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class SaveWorkspaceContent
    {
        internal static void Save(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath)
        {
            string tmpFile = workspaceContentFilePath + ".tmp";

            // Serializing completely to the temporary file first means a failure while writing
            // leaves the current file untouched.
            using (FileStream fs = new FileStream(
                       tmpFile, FileMode.Create, FileAccess.Write))
            {
                SerializeWorkspaceContent.Serialize(fs, workspaceContent);
            }

            string backupFile = GetWorkspaceContentBackupFile(workspaceContentFilePath);

            if (File.Exists(workspaceContentFilePath))
            {
                // File.Move throws when the target exists, so the older backup is deleted first.
                if (File.Exists(backupFile))
                    File.Delete(backupFile);

                if (File.Exists(workspaceContentFilePath))
                    File.Move(workspaceContentFilePath, backupFile);
            }

            File.Move(tmpFile, workspaceContentFilePath);
        }

        internal static string GetWorkspaceContentBackupFile(
            string workspaceContentFilePath)
        {
            return workspaceContentFilePath + ".backup";
        }
    }
}
