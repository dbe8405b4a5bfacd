/*
 * Picks the client object that sends a web trigger's notification, chosen by the kind of trigger
 * path. The constructor builds four clients once over one shared HttpClient. Get hands back the
 * same instance on every call for a matching kind, so the clients and their connection pool are
 * reused across triggers.
 */
using System;
using System.Net.Http;

using Codice.CM.Triggers;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Triggers
{
    internal class GetClientWebTriggerClient : IGetWebTriggerClient
    {
        internal GetClientWebTriggerClient()
        {
            HttpClient httpClient = new HttpClient();
            mSlackWebTriggerClient = new SlackWebTriggerClient(httpClient, NOTIFICATIONS_TIMEOUT);
            mDiscordWebTriggerClient = new DiscordWebTriggerClient(httpClient, NOTIFICATIONS_TIMEOUT);
            mEmailWebTriggerClient = new EmailWebTriggerClient(httpClient, NOTIFICATIONS_TIMEOUT);

            // This client gets no timeout argument, unlike the three typed clients. The lambda
            // maps an attempt number to 3^attempt seconds: 0 gives 1 s, 1 gives 3 s, 2 gives 9 s.
            mWebTriggerClient = new WebTriggerClient(
                httpClient,
                Utils.Buffers.FlexibleBufferPool.Shared,
                attempt => TimeSpan.FromSeconds(Math.Pow(3, attempt)));
        }

        IWebTriggerClient IGetWebTriggerClient.Get(string triggerPath)
        {
            // The checks run in a fixed order and the first match wins. A path matching none of
            // the four kinds throws NotSupportedException.
            if (TriggerProcess.IsSlackWebTrigger(triggerPath))
                return mSlackWebTriggerClient;

            if (TriggerProcess.IsDiscordWebTrigger(triggerPath))
                return mDiscordWebTriggerClient;

            if (TriggerProcess.IsEmailWebTrigger(triggerPath))
                return mEmailWebTriggerClient;

            if (TriggerProcess.IsUntypedWebTrigger(triggerPath))
                return mWebTriggerClient;

            throw new NotSupportedException("The web trigger type is not supported");
        }

        readonly IWebTriggerClient mSlackWebTriggerClient;
        readonly IWebTriggerClient mDiscordWebTriggerClient;
        readonly IWebTriggerClient mEmailWebTriggerClient;
        readonly IWebTriggerClient mWebTriggerClient;

        static readonly TimeSpan NOTIFICATIONS_TIMEOUT = TimeSpan.FromSeconds(5);
    }
}
