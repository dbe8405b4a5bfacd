/*
 * Contract for one client connection: liveness, release, cancel and close, a settable control
 * time, and counters of bytes and milliseconds sent and received.
 */
using System;

namespace PlasticPipe.Client
{
    public interface IClientConnection
    {
        bool IsAlive();

        void Release();

        void Cancel();

        void Close();

        void SetControlTime(DateTime controlTime);

        DateTime GetControlTime();

        long GetSentBytes();

        long GetRecvBytes();

        long GetSentMsec();

        long GetRecvMsec();
    }
}
