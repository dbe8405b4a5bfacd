using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

using Stubs.RepositoryServer;

namespace Codice.Tests.Server
{
    /// <summary>
    /// The stand-in repository server, started once in-process on a free port with the user
    /// alice:secret, and a scratch HOME whose client.conf (written by cm configure) points cm at
    /// it. Tests that use it go in the "RepositoryServer" collection.
    /// </summary>
    public class RepositoryServerFixture : IDisposable
    {
        public const string User = "alice";
        public const string Password = "secret";

        public RepositoryServerFixture()
        {
            Server = RepositoryServer.Start(
                0, new Dictionary<string, string> { { User, Password } });
            Home = ConfigureHome(User, Password);
        }

        public readonly RepositoryServer Server;
        public readonly string Home;

        public string Address { get { return Server.Address; } }

        // A new scratch HOME configured for the given credentials against this server.
        public string ConfigureHome(string user, string password)
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            (int code, string output) = CmAs(home, "configure", "--language=en",
                "--workingmode=UPWorkingMode", "--user=" + user, "--password=" + password,
                "--server=localhost", "--port=" + Server.Port);
            Assert.True(code == 0, output);
            return home;
        }

        public (int, string) Cm(params string[] args)
        {
            return CmAs(Home, args);
        }

        // Runs the cm program with the given HOME; answers its exit code and what it printed.
        public (int, string) CmAs(string home, params string[] args)
        {
            return CmIn(home, null, args);
        }

        // The same in a folder (null: the current one), for the commands that work on the
        // workspace they are run in.
        public (int, string) CmIn(string home, string dir, params string[] args)
        {
            using (Process cm = Start(home, dir, args))
            {
                cm.StandardInput.Close();
                System.Threading.Tasks.Task<string> error = cm.StandardError.ReadToEndAsync();
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();
                return (cm.ExitCode, output + error.Result);
            }
        }

        // Starts the cm program with its input, output and error redirected.
        public Process Start(string home, string dir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(typeof(Codice.Client.Cm.CommandWithName).Assembly.Location);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["HOME"] = home;
            if (dir != null)
                info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            return Process.Start(info);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("RepositoryServer")]
    public class RepositoryServerCollection : ICollectionFixture<RepositoryServerFixture>
    {
    }
}
