/*
 * Holds one process-wide factory, created by Initialize from the sync settings, which creates and
 * caches a single data puller. Settings of type p4 get the p4 puller; any other type gets a
 * wrapper around the foreign puller. Initialize must run before Get, which returns null until
 * then.
 */
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class DataPullerFactory
    {
        internal static void Initialize(SyncSettings settings)
        {
            mInstance = new DataPullerFactory(settings);
        }

        private DataPullerFactory(SyncSettings settings)
        {
            mSettings = settings;
        }

        internal static DataPullerFactory Get()
        {
            return mInstance;
        }

        /// <summary>
        /// The first call creates the puller and records the connection time. Later calls return
        /// the cached puller and ignore their argument.
        /// </summary>
        internal IDataPuller GetDataPuller(IForeignPuller puller)
        {
            if (mDataPuller != null)
                return mDataPuller;

            int startTimer = System.Environment.TickCount;
            mDataPuller = InitDataPuller(mSettings, puller);
            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.ConnectForeignSCM, startTimer);
            return mDataPuller;
        }

        static IDataPuller InitDataPuller(SyncSettings settings, IForeignPuller puller)
        {
            if (settings.Type != "p4")
                return new ForeignDataPuller(puller);

            return new P4DataPuller(settings);
        }

        static DataPullerFactory mInstance;

        SyncSettings mSettings;
        IDataPuller mDataPuller;
    }
}
