/*
 * Exercises client-side code without a server: byte-order-mark and UTF-8 detection, the thread
 * waiter driven by pool-thread timers, cloud sign-in against a DispatchProxy implementation of the
 * web API interface, the on-disk token cache, and the searcher when two starts overlap. The waiter
 * test installs its timer builder and resets it afterwards. The sign-in test sets the proxy's
 * static answer before each lookup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.Client.Common.Authentication;
using Codice.Client.Common.Connection;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;
using Xunit;

namespace Codice.Tests.Common
{
    public class ClientCommonTests
    {
        [Fact]
        public void EncodingIsTakenFromTheByteOrderMarkFirst()
        {
            // A mark is checked before the content: the four-byte FF FE 00 00 gives UTF-32 little
            // endian, even though FF FE alone is the UTF-16 mark.
            Assert.Equal(EncodingType.Utf32LittleEndian,
                EncodingManager.GetEncodingType(new byte[] { 0xFF, 0xFE, 0x00, 0x00, 0x41 }));
            Assert.Equal(EncodingType.Utf16LittleEndian,
                EncodingManager.GetEncodingType(new byte[] { 0xFF, 0xFE, 0x41, 0x00 }));
            // Three bytes are too few for the four-byte mark, so FF FE still reads as UTF-16
            // little endian.
            Assert.Equal(EncodingType.Utf16LittleEndian,
                EncodingManager.GetEncodingType(new byte[] { 0xFF, 0xFE, 0x00 }));
            Assert.Equal(EncodingType.Utf8WithBom,
                EncodingManager.GetEncodingType(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }));
            // Without a mark the bytes are validated as UTF-8: C3 A1 is a complete two-byte
            // sequence, while C3 followed by 41 breaks it and gives None.
            Assert.Equal(EncodingType.Utf8,
                EncodingManager.GetEncodingType(new byte[] { 0x41, 0xC3, 0xA1 }));
            Assert.Equal(EncodingType.None,
                EncodingManager.GetEncodingType(new byte[] { 0x41, 0xC3, 0x41 }));
            // The UTF-7 mark counts only with 76 as third byte and a fourth byte after it; a
            // different third byte, or a buffer ending after 76, gives None.
            Assert.Equal(EncodingType.Utf7,
                EncodingManager.GetEncodingType(new byte[] { 0x2B, 0x2F, 0x76, 0x38, 0x41 }));
            Assert.Equal(EncodingType.None,
                EncodingManager.GetEncodingType(new byte[] { 0x2B, 0x2F, 0x78, 0x38, 0x41 }));
            Assert.Equal(EncodingType.None,
                EncodingManager.GetEncodingType(new byte[] { 0x2B, 0x2F, 0x76 }));
        }

        [Fact]
        public void WaiterRunsTheAfterOperationOnceWithTheOperationException()
        {
            // The waiter creates its timers through this builder, so ticks come from pool tasks;
            // Reset in finally keeps the builder from reaching other tests.
            ThreadWaiterBuilder.Initialize(new TaskTimerBuilder());
            try
            {
                IThreadWaiter waiter = ThreadWaiter.GetWaiter();
                ManualResetEventSlim done = new ManualResetEventSlim();
                int afterCalls = 0;
                Exception seen = null;

                // The operation runs for about 50 ms and then throws; the after-operation reads
                // the captured exception from the waiter and signals completion.
                waiter.Execute(
                    delegate { Thread.Sleep(50); throw new InvalidOperationException("boom"); },
                    delegate { Interlocked.Increment(ref afterCalls); seen = waiter.Exception; done.Set(); });

                Assert.True(done.Wait(5000));
                // Ticks keep coming every 10 ms, so this pause gives a second run of the
                // after-operation time to happen before the count is checked.
                Thread.Sleep(100);
                Assert.Equal(1, afterCalls);
                Assert.Equal("boom", seen.Message);
            }
            finally
            {
                ThreadWaiterBuilder.Reset();
            }
        }

        [Fact]
        public void CloudSignInGivesCredentialsOnlyOnceTheTokenIsThere()
        {
            // The proxy answers every GetOAuthToken call with this static response; an error and
            // no token must make the lookup fail.
            RestApiProxy.Response = new OAuthTokenResponse { Error = new ErrorResponse.ErrorFields() };
            IPlasticWebRestApi restApi = DispatchProxy.Create<IPlasticWebRestApi, RestApiProxy>();
            IGetCredentialsFromState fromState = GetCredentialsFromState.Build(
                "org@cloud", Guid.NewGuid(), SEIDWorkingMode.SSOWorkingMode, restApi);

            Credentials credentials;
            Assert.False(fromState.TryGetFromState(out credentials));

            // Once the response carries a user and an access token, the same state object yields
            // credentials in SSO mode.
            RestApiProxy.Response = new OAuthTokenResponse { User = "ana", AccessToken = "tk" };
            Assert.True(fromState.TryGetFromState(out credentials));
            Assert.Equal("ana", credentials.User.Data);
            Assert.Equal(SEIDWorkingMode.SSOWorkingMode, credentials.Mode);
        }

        [Fact]
        public void ATokenWithoutSeidDataIsReadBackFromTheTokensFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tokens.conf");
            GetCredentials.IAuthTokenCache writer = AuthTokenCache.CreateFromFile(file, null, new PlasticPipe.BuildPlasticServer());
            // A second cache built on the same file must find the token, so it was written to the
            // file and not only held in memory; it is stored with no seid data.
            writer.SetToken("localhost:8087", "ana", "TOKENabc", string.Empty);

            GetCredentials.IAuthTokenCache reader = AuthTokenCache.CreateFromFile(file, null, new PlasticPipe.BuildPlasticServer());
            string token, seidData;
            Assert.True(reader.TryGetToken("localhost:8087", "ana", out token, out seidData));
            Assert.Equal("TOKENabc", token);
        }

        [Fact]
        public void ASecondStartWaitsForTheFirstSearchToStop()
        {
            // Overlap depends on timing, so the check is repeated five times with fresh objects.
            for (int i = 0; i < 5; i++)
            {
                OverlapProvider provider = new OverlapProvider();
                Searcher searcher = new Searcher();
                searcher.SetSearchProvider(provider);

                searcher.Start("first");
                // The second start follows the first at once; MaxRunning staying 1 means the first
                // search had ended before the second one began.
                searcher.Start("second");

                Assert.True(SpinWait.SpinUntil(() => provider.Finished == 2, 5000));
                Assert.Equal(1, provider.MaxRunning);
            }
        }

        class OverlapProvider : ISearchProvider
        {
            internal int MaxRunning;
            internal int Finished;
            int mRunning;

            public void StartSearch(string searchPattern, ISearchNotifier searchNotifier)
            {
                // Counts searches running at once; the lock makes reading and raising MaxRunning
                // one step when two searches run together.
                int running = Interlocked.Increment(ref mRunning);
                lock (this)
                    MaxRunning = Math.Max(MaxRunning, running);

                // Each search lasts until the notifier reports cancellation, or at most 100 ms.
                SpinWait.SpinUntil(searchNotifier.IsCancelled, 100);

                Interlocked.Decrement(ref mRunning);
                Interlocked.Increment(ref Finished);
            }
        }

        public class RestApiProxy : DispatchProxy
        {
            internal static OAuthTokenResponse Response;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                return targetMethod.Name == "GetOAuthToken" ? Response : null;
            }
        }

        class TaskTimerBuilder : IPlasticTimerBuilder
        {
            public IPlasticTimer Get(bool bModalMode, ThreadWaiter.TimerTick tick)
            {
                // The overload without an interval ticks every 10 ms.
                return new TaskTimer(10, tick);
            }

            public IPlasticTimer Get(bool bModalMode, int interval, ThreadWaiter.TimerTick tick)
            {
                return new TaskTimer(interval, tick);
            }
        }

        class TaskTimer : IPlasticTimer
        {
            internal TaskTimer(int interval, ThreadWaiter.TimerTick tick)
            {
                mInterval = interval;
                mTick = tick;
            }

            public void Start()
            {
                // Ticks run on a pool task: wait the interval, then tick unless Stop came
                // meanwhile; the flag is volatile so the loop sees a Stop made on another thread.
                Task.Run(async () =>
                {
                    while (!mbStopped)
                    {
                        await Task.Delay(mInterval);
                        if (!mbStopped)
                            mTick();
                    }
                });
            }

            public void Stop()
            {
                mbStopped = true;
            }

            volatile bool mbStopped;
            readonly int mInterval;
            readonly ThreadWaiter.TimerTick mTick;
        }
    }
}
