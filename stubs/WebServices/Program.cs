// STAND-IN for the web services (sign-in, cloud organizations and their regions, last version,
// events): starts WebServicesHost on 127.0.0.1 and serves until the first line read from its input.
using System;

namespace WebServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            WebServicesHost host = WebServicesHost.Start(new WebServicesArguments(args));

            Console.WriteLine("Web services stand-in listening on {0}", host.BaseUri);
            Console.ReadLine();

            host.Stop();
            return 0;
        }
    }
}
