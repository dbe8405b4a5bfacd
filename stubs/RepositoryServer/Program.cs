// STAND-IN: the start of the stand-in repository server (stubs/RepositoryServer):
//   RepositoryServer --port=8087 --user=alice:secret [--user=bob:pass ...]
// prints the address it listens on and serves until the first line read from its input.
using System;
using System.Collections.Generic;

namespace Stubs.RepositoryServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8087;
            Dictionary<string, string> users = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                if (arg.StartsWith("--port="))
                {
                    port = int.Parse(arg.Substring("--port=".Length));
                    continue;
                }

                int colon = arg.IndexOf(':');
                if (arg.StartsWith("--user=") && colon > "--user=".Length)
                {
                    users[arg.Substring("--user=".Length, colon - "--user=".Length)] =
                        arg.Substring(colon + 1);
                    continue;
                }

                Console.Error.WriteLine(
                    "usage: RepositoryServer --port=N --user=name:password [--user=...]");
                return 1;
            }

            RepositoryServer server = RepositoryServer.Start(port, users);
            Console.WriteLine("Repository server listening on 127.0.0.1:{0}", server.Port);
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
