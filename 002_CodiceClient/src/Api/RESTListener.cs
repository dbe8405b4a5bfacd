/*
 * Hosts the HTTP API on Kestrel, configured by WebApiStartup, on one address and port. Start
 * builds and starts the host and keeps it so that Stop can dispose it. Calling Stop before Start
 * does nothing.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;

using Codice.LogWrapper;

namespace Codice.Client.Api
{
    internal class RESTListener
    {
        internal RESTListener(
            bool bAreRemoteConnectionsAllowed,
            int port)
        {
            // Allowing remote connections binds every interface (IPAddress.Any). Otherwise only
            // loopback is bound, so only local processes can connect.
            mHost = GetHost(bAreRemoteConnectionsAllowed);
            mPort = port;
        }

        internal void Start()
        {
            mLog.InfoFormat("Starting API endpoint on http://{0}:{1}", mHost, mPort);
            IHost server = Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<WebApiStartup>().ConfigureKestrel(serverOptions =>
                    {
                        serverOptions.Listen(mHost, mPort);
                    });
                })
                .Build();
            // Start returns once the server is listening, and the host then runs in the background
            // until it is disposed.
            server.Start();
            // The host is stored only after a successful start, so a failed Start leaves Stop
            // nothing to dispose.
            mServer = server;
        }

        internal void Stop()
        {
            mServer?.Dispose();
        }

        static IPAddress GetHost(bool bAreRemoteConnectionsAllowed) => bAreRemoteConnectionsAllowed
                ? IPAddress.Any
                : IPAddress.Loopback;

        readonly IPAddress mHost;
        readonly int mPort;
        IDisposable mServer;

        static readonly ILog mLog = LogManager.GetLogger("APIListener");
    }
}
