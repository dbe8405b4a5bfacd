/*
 * Holds import counters and timing totals in one shared instance that Get creates on its first
 * call. The fields are plain integers that callers add to directly, and nothing here resets them.
 */
namespace Codice.Client.BaseCommands.Import
{
    internal class ImportTimers
    {
        static ImportTimers mImportTimers;

        /// <summary>
        /// The first call creates the instance; every later call returns the same one.
        /// </summary>
        internal static ImportTimers Get()
        {
            if (mImportTimers == null)
                mImportTimers = new ImportTimers();

            return mImportTimers;
        }

        internal int ProcessedChangesetsCount = 0;

        internal int TotalTimer = 0;
        internal int GetTreeTimer = 0;
        internal int ProcessChangesTimer = 0;
        internal int UploadDataTimer = 0;
        internal int CheckinTimer = 0;
        internal int UpdatingResultTree = 0;

        internal int WriteBlob = 0;
        internal int CalcHashTimer = 0;
    }
}
