/*
 * Starts the cm api command on a thread, with Console.In swapped for a pipe. It polls the port
 * until the command answers, then writes a line to the pipe to stop it. The class is in
 * GlobalState because Console.In is process-wide.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

using Codice.Client.Common;

namespace Codice.Tests.Api
{
    /// <summary>
    /// cm api --port=N serves the REST API on 127.0.0.1:N until a line is read from the console.
    /// </summary>
    [Collection("GlobalState")]
    public class CmApiStartTests
    {
        [Fact]
        public void ApiCommandServesOnTheGivenLocalPort()
        {
            Type cmdType = typeof(Codice.Client.Api.WebApiStartup).Assembly
                .GetType("Codice.Client.Cm.Commands.CmApiCmd");
            // The true argument lets Activator use a constructor that is not public.
            object cmd = Activator.CreateInstance(cmdType, true);
            TextReader oldIn = Console.In;
            AnonymousPipeReader stdin = new AnonymousPipeReader();
            Console.SetIn(stdin.Reader);
            try
            {
                int result = -1;
                Thread server = new Thread(() => result = (int)cmdType.GetMethod("Execute").Invoke(
                    cmd, new object[] { new CommandLineArguments(new[] { "api", "--port=9188" }) }));
                server.Start();

                // The server may not be listening yet. A refused connection surfaces from .Result
                // as an AggregateException, which Retry catches.
                HttpResponseMessage response = Retry(() => new HttpClient().GetAsync(
                    "http://127.0.0.1:9188/api/v1/wkspaces/wk/changes?types=bogus").Result);

                // The line ends the command's read of Console.In, so Execute returns and Join
                // finishes. Only after that is result read.
                stdin.Writer.WriteLine();
                server.Join();
                Assert.Equal(0, result);
                Assert.Equal(400, (int)response.StatusCode);
                Assert.Equal("{\"message\":\"Invalid change type: bogus\",\"code\":400}",
                    response.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                Console.SetIn(oldIn);
            }
        }

        static HttpResponseMessage Retry(Func<HttpResponseMessage> request)
        {
            // The filter catches only while i is 0 to 49. That allows up to 51 tries with 200 ms
            // between them, about 10 seconds, and the last failure is thrown to the test.
            for (int i = 0; ; i++)
            {
                try { return request(); }
                catch (AggregateException) when (i < 50) { Thread.Sleep(200); }
            }
        }

        class AnonymousPipeReader
        {
            public readonly TextReader Reader;
            public readonly StreamWriter Writer;

            public AnonymousPipeReader()
            {
                // The server end writes and the client end, opened from its handle string, reads.
                // AutoFlush sends each WriteLine through at once.
                System.IO.Pipes.AnonymousPipeServerStream s = new System.IO.Pipes.AnonymousPipeServerStream();
                Writer = new StreamWriter(s) { AutoFlush = true };
                Reader = new StreamReader(new System.IO.Pipes.AnonymousPipeClientStream(s.GetClientHandleAsString()));
            }
        }
    }
}
