/*
 * Keeps a process-wide cached working directory. The first Get or Set captures
 * Environment.CurrentDirectory, and Set updates both the cache and the process directory. Later
 * changes made elsewhere to the process directory are not seen by Get.
 */
using System;

namespace Codice.Client.Common
{
    public class CurrentDirectory
    {
        private static CurrentDirectory mInstance;
        private String mCurrentPath;

        public static String Get()
        {
            return Init().mCurrentPath;
        }

        public static void Set(String path)
        {
            Init().mCurrentPath = path;
            Environment.CurrentDirectory = path;
        }

        static CurrentDirectory Init()
        {
            if (mInstance != null)
                return mInstance;

            mInstance = new CurrentDirectory();
            mInstance.mCurrentPath = Environment.CurrentDirectory;
            return mInstance;
        }
    }
}
