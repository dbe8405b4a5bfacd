// STAND-IN: the start of the stand-in repository server (stubs/RepositoryServer):
//   RepositoryServer --port=8087 [--ssl-port=8088] --user=alice:secret [--user=bob:pass ...]
//     [--lock-rule=<repository>:<rule> ...]
// prints the addresses it listens on and serves until the first line read from its input.
using System;
using System.Collections.Generic;

namespace Stubs.RepositoryServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8087;
            int sslPort = -1;
            Dictionary<string, string> users = new Dictionary<string, string>();
            List<string> lockRules = new List<string>();

            foreach (string arg in args)
            {
                if (arg.StartsWith("--port="))
                {
                    port = int.Parse(arg.Substring("--port=".Length));
                    continue;
                }

                if (arg.StartsWith("--ssl-port="))
                {
                    sslPort = int.Parse(arg.Substring("--ssl-port=".Length));
                    continue;
                }

                int colon = arg.IndexOf(':');
                if (arg.StartsWith("--lock-rule=") && colon > "--lock-rule=".Length)
                {
                    lockRules.Add(arg.Substring("--lock-rule=".Length));
                    continue;
                }

                if (arg.StartsWith("--user=") && colon > "--user=".Length)
                {
                    users[arg.Substring("--user=".Length, colon - "--user=".Length)] =
                        arg.Substring(colon + 1);
                    continue;
                }

                Console.Error.WriteLine(
                    "usage: RepositoryServer --port=N [--ssl-port=N] --user=name:password [--user=...] [--lock-rule=rep:rule ...]");
                return 1;
            }

            RepositoryServer server = RepositoryServer.Start(port, users, sslPort);
            foreach (string rule in lockRules)
                server.Store.AddLockRule(rule);
            Console.WriteLine("Repository server listening on 127.0.0.1:{0}", server.Port);
            if (sslPort >= 0)
                Console.WriteLine("Repository server listening with ssl on 127.0.0.1:{0}", server.SslPort);
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
