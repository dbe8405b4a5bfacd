/*
 * Streams an HTTP response body to a file in fixed-size chunks, reporting progress after each
 * chunk. Each DownloadAsync call creates and stores a new cancellation source. Cancel signals
 * whichever source was stored last, so it reaches the most recent download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PlasticGui.NewVersion
{
    /// <summary>
    /// Downloads a file over HTTP into a local path, telling the percentage done as it goes.
    /// One download at a time; Cancel stops the running one.
    /// </summary>
    public class DownloadTask
    {
        public static DownloadTask Get()
        {
            return new DownloadTask();
        }

        public async Task DownloadAsync(string url, string filePath, Action<int> progressPercentage)
        {
            mCancellation = new CancellationTokenSource();
            CancellationToken token = mCancellation.Token;

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered whole in memory.
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();

                // With no Content-Length header, total is -1 and no progress is reported at all.
                long total = response.Content.Headers.ContentLength ?? -1;
                long read = 0;
                byte[] buffer = new byte[BUFFER_SIZE];

                using (Stream source = await response.Content.ReadAsStreamAsync(token))
                using (FileStream target = File.Create(filePath))
                {
                    int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, count, token);
                        read += count;

                        // Multiplying before dividing keeps the integer math exact. For example,
                        // 40 of 200 bytes gives 40 * 100 / 200 = 20.
                        if (total > 0)
                            progressPercentage((int)(read * 100 / total));
                    }
                }
            }
        }

        public void Cancel()
        {
            // Null before any download has started, in which case Cancel does nothing.
            CancellationTokenSource cancellation = mCancellation;
            if (cancellation != null)
                cancellation.Cancel();
        }

        CancellationTokenSource mCancellation;

        const int BUFFER_SIZE = 81920;
    }
}
