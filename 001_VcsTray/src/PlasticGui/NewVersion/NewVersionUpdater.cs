using System;
using System.Threading.Tasks;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticGui.NewVersion
{
    /// <summary>
    /// Asks the web API, at start and then every few hours, whether a version newer than the
    /// running one is out, and tells its listeners when one is.
    /// </summary>
    public class NewVersionUpdater : NewVersionUpdater.INewVersionUpdater, IDisposable
    {
        public interface INewVersionUpdater
        {
            event Action NewVersionFound;

            void Start();

            /// <summary>
            /// The newest version found, or null while the running one is the newest.
            /// </summary>
            NewVersionResponse GetNewVersion();

            void CheckNow();
        }

        public NewVersionUpdater(IPlasticWebRestApi restApi, IPlasticTimerBuilder timerBuilder)
        {
            mRestApi = restApi;
            mTimerBuilder = timerBuilder;
        }

        public event Action NewVersionFound;

        public void Start()
        {
            mTimer = mTimerBuilder.Get(false, CHECK_INTERVAL_MILLISECONDS, CheckInBackground);
            mTimer.Start();

            CheckInBackground();
        }

        NewVersionResponse INewVersionUpdater.GetNewVersion()
        {
            return mNewVersion;
        }

        void INewVersionUpdater.CheckNow()
        {
            Check();
        }

        void IDisposable.Dispose()
        {
            if (mTimer == null)
                return;

            mTimer.Stop();
            mTimer = null;
        }

        void CheckInBackground()
        {
            Task.Run(Check);
        }

        void Check()
        {
            try
            {
                NewVersionResponse response = mRestApi.GetNewVersion(
                    GetAboutDialogData.PlasticSCMVersion(), Edition.Cloud);

                // A null answer means the request failed; an empty version, no newer one.
                if (response == null || string.IsNullOrEmpty(response.Version))
                    return;

                mNewVersion = response;

                Action newVersionFound = NewVersionFound;
                if (newVersionFound != null)
                    newVersionFound();
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Cannot check for a new version: {0}", ex.Message);
            }
        }

        volatile NewVersionResponse mNewVersion;
        IPlasticTimer mTimer;

        readonly IPlasticWebRestApi mRestApi;
        readonly IPlasticTimerBuilder mTimerBuilder;

        const int CHECK_INTERVAL_MILLISECONDS = 4 * 60 * 60 * 1000;

        static readonly ILog mLog = LogManager.GetLogger("NewVersionUpdater");
    }
}
