using System.Collections.Generic;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;

using PlasticGui;

namespace VcsTray.CloudDrive.Welcome.Operations
{
    /// <summary>
    /// Fetches the datacenters where a cloud organization can be created, and which one is
    /// proposed.
    /// </summary>
    internal static class GetDatacenters
    {
        internal interface INotify
        {
            void Success(List<AvailableRegion> datacenters, int defaultDatacenter);
            void Error(string message);
        }

        internal static void Run(
            IPlasticWebRestApi restApi,
            IProgressControls progressControls,
            INotify notify)
        {
            // Progress is shown before the background call and hidden first thing in the
            // completion callback, so it is cleared on every outcome, error or success.
            progressControls.ShowProgress(
                PlasticLocalization.GetString(PlasticLocalization.Name.GettingDatacenters));

            AvailableRegionsResponse response = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    response = restApi.GetDatacenters();
                },
                () =>
                {
                    progressControls.HideProgress();

                    // When the call throws, response is still null, so the exception has to be
                    // checked before response is read.
                    if (waiter.Exception != null)
                    {
                        notify.Error(ExceptionsHandler.GetCorrectExceptionMessage(
                            waiter.Exception));
                        return;
                    }

                    // A response can arrive without an exception and still carry a server error;
                    // only a response with neither reaches Success.
                    if (response.Error != null)
                    {
                        notify.Error(response.Error.Message);
                        return;
                    }

                    notify.Success(response.RegionDetails, response.DefaultRegionIndex);
                });
        }
    }
}
