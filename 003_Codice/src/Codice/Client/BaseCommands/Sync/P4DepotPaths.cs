/*
 * Finds the depot folder that covers both the main folder and the branches folder, using the main
 * folder alone when no branches folder is given.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public static class P4DepotPaths
    {
        public static string GetRootFolder(string mainFolder, string branchesFolder)
        {
            if (string.IsNullOrEmpty(branchesFolder))
                return mainFolder;

            return GetCommonRootFolder(mainFolder, branchesFolder);
        }

        /// <summary>
        /// Compares characters until a mismatch while remembering the last '/'. If one folder is a
        /// prefix of the other, the shorter one is returned; otherwise the text before the last
        /// shared '/' is. Example: //depot/main and //depot/branches differ at index 8 with the
        /// last '/' at 7, which gives //depot. A last shared '/' below index 2 gives //.
        /// </summary>
        static string GetCommonRootFolder(string folder1, string folder2)
        {
            int lastSearator = 0;

            int i = 0;
            for (; i < folder1.Length; i++)
            {
                if (folder2.Length == i)
                {
                    break;
                }

                if (folder1[i] != folder2[i])
                {
                    break;
                }

                if (folder1[i] == '/')
                    lastSearator = i;
            }

            if (i == folder1.Length)
                return folder1;

            if (i == folder2.Length)
                return folder2;

            if (lastSearator < 2)
                return "//";

            return folder1.Substring(0, lastSearator);
        }
    }
}
