/*
 * Describes one server method call from start to finish: an immutable identity fixed at
 * construction (id, protocol, client, start time) plus mutable details that different threads fill
 * in while the call is processed. Fields that change together or may be replaced after
 * construction are read and written under mSyncLock, single flags and strings are volatile, and
 * the timing counters are accumulated with Interlocked and read with Volatile. CallLog creates
 * these objects and logs their final values when the call ends.
 */
using System;
using System.Net;
using System.Threading;
using System.Security.Authentication;

using Codice.CM.Common;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public class PlasticMethodCall
    {
        /// <summary>
        /// Protocol labels stored in Protocol and printed in the call log's protocol column.
        /// </summary>
        public class Protocols
        {
            public const string GIT = "git";
            public const string GIT_HTTP = "githttp";
            public const string DEVOPS = "devops";
            public const string LOCAL = "local";
            public const string REPLICATOR_DAEMON = "replicator";
            public const string PLASTIC_PROTO = "plastic";
            public const string WEB = "web";
            public const string JOB = "job";
        }

        // Feel free to add more statuses
        public enum Status
        {
            None,
            SslAuth,
            Proto,
            Read,
            Run,
            Trigger,
            WaitBackup,
            Send
        }

        /// <summary>
        /// Each instance takes the next value of a process-wide counter as its RequestId, so the
        /// first call created gets 1 and later calls get increasing numbers.
        /// </summary>
        public PlasticMethodCall(
            string protocol,
            PlasticMethods name,
            string clientAddress,
            IPAddress clientIp,
            short clientBuildNumber,
            bool bIsMethodRetry,
            bool bIsLocalOnlyPort,
            bool bIsWebUICall,
            DateTime startUtc)
        {
            mRequestId = Interlocked.Increment(ref RequestCount);
            mProtocol = protocol;
            mName = name;
            mClientAddress = clientAddress;
            mClientIp = clientIp;
            mClientBuildNumber = clientBuildNumber;
            mIsMethodRetry = bIsMethodRetry;
            mStartUtc = startUtc;
            mIsLocalOnlyPort = bIsLocalOnlyPort;
            mIsWebUICall = bIsWebUICall;
        }

        /// <summary>
        /// Name, build number and retry flag are locked because Complete can replace all three at
        /// once after the call has started.
        /// </summary>
        public PlasticMethods Name { get { lock(mSyncLock) { return mName; } } }
        public long RequestId { get { return mRequestId; } }
        public string Protocol { get { return mProtocol; } }
        public string ClientAddress { get { return mClientAddress; } }
        public IPAddress ClientIp { get { return mClientIp; } }
        public short ClientBuildNumber { get { lock(mSyncLock) { return mClientBuildNumber; } } }
        public bool IsWebUICall { get { return mIsWebUICall; } }
        public bool IsMethodRetry { get { lock(mSyncLock) { return mIsMethodRetry; } } }

        public bool IsSslCall { get { return mIsSslCall; } }
        public SslProtocols SslProtocol { get { return mSslProtocol; } }
        public bool IsAuthenticatedCall { get { return mbIsAuthenticated; } }

        public RepId RepId { get { lock(mSyncLock) { return mRepId; } } }
        public string Organization { get { lock(mSyncLock) { return mOrganization; } } }
        public uint OrganizationId { get { lock(mSyncLock) { return mOrganizationId; } } }
        public string UserName { get { return mUser; } }
        /// <summary>
        /// Status starts as Run until SetStatus changes it; this returns the enum name as text.
        /// </summary>
        public string CurrentStatus { get { return mStatus.ToString(); } }

        /// <summary>
        /// Volatile reads pair with the Interlocked additions below, so the log sees the latest
        /// accumulated milliseconds.
        /// </summary>
        public int DeserializationTime { get { return Volatile.Read(ref mDeserializationTime); } }
        public int MethodProcessTime { get { return Volatile.Read(ref mMethodProcessTime); } }
        public int SerializationTime { get { return Volatile.Read(ref mSerializationTime); } }
        public int CompressTime { get { return Volatile.Read(ref mCompressTime); } }

        public Exception Error { get { lock(mSyncLock) { return mError; } } }
        public DateTime StartUtcTime { get { return mStartUtc; } }

        internal bool IsLocalOnlyPort { get { return mIsLocalOnlyPort; } }
        internal string DescriptionForInternalMethod { get { return mDescriptionForInternalMethod; } }
        internal bool IsInternalCall { get { return mIsInternalCall; } }

        /// <summary>
        /// Elapsed time relative to the construction start, e.g. a start at 10:00:00 and an end at
        /// 10:00:02.5 give 2.5 seconds.
        /// </summary>
        public TimeSpan GetTime(DateTime endDateUtc)
        {
            return endDateUtc - mStartUtc;
        }

        public void SetAsAuthenticated()
        {
            mbIsAuthenticated = true;
        }

        /// <summary>
        /// A null SEID clears the user; otherwise the SEID's Data string becomes the user name.
        /// </summary>
        public void SetCurrentUserFromSeid(Codice.CM.Common.SEID seid)
        {
            mUser = seid == null ? null : seid.Data;
        }

        public void SetCurrentUser(string user)
        {
            mUser = user;
        }

        public void SetOrganization(string organization, uint orgId)
        {
            lock(mSyncLock)
            {
                mOrganization = organization;
                mOrganizationId = orgId;
            }
        }

        internal void SetAsInternalCall()
        {
            mIsInternalCall = true;
        }

        /// <summary>
        /// Fills in what was unknown when the call was created, such as a call started by
        /// StartMethodNoNameYet, updating name, build number and retry flag under one lock so
        /// readers never see a mixed state.
        /// </summary>
        internal void Complete(
            PlasticMethods methodName,
            short clientBuildNumber,
            bool bIsMethodRetry)
        {
            lock(mSyncLock)
            {
                mName = methodName;
                mClientBuildNumber = clientBuildNumber;
                mIsMethodRetry = bIsMethodRetry;
            }
        }

        internal void SetDescriptionForInternalMethod(string desc)
        {
            mDescriptionForInternalMethod = desc;
        }

        internal void SetRepId(RepId repId)
        {
            lock(mSyncLock)
            {
                mRepId = repId;
            }
        }

        /// <summary>
        /// The Add methods accumulate instead of assigning, so several timed phases of one call add
        /// up, e.g. 4 ms plus 6 ms of deserialization gives 10.
        /// </summary>
        internal void AddDeserializationTime(int msec)
        {
            Interlocked.Add(ref mDeserializationTime, msec);
        }

        internal void AddSerializationTime(int msec)
        {
            Interlocked.Add(ref mSerializationTime, msec);
        }

        internal void AddMethodProcessTime(int msec)
        {
            Interlocked.Add(ref mMethodProcessTime, msec);
        }

        internal void AddCompressTime(int msec)
        {
            Interlocked.Add(ref mCompressTime, msec);
        }

        /// <summary>
        /// Only the first error is kept; later calls to SetError are ignored.
        /// </summary>
        internal void SetError(Exception ex)
        {
            lock(mSyncLock)
            {
                if (mError != null)
                    return;
                mError = ex;
            }
        }

        internal void SetStatus(Status status)
        {
            mStatus = status;
        }

        internal Status GetStatus()
        {
            return mStatus;
        }

        /// <summary>
        /// Once set, the SSL flag stays true; the protocol value is what the log's sec column
        /// prints.
        /// </summary>
        internal void SetSsl(SslProtocols protocol)
        {
            mIsSslCall = true;
            mSslProtocol = protocol;
        }

        internal void UpdateMethod(PlasticMethods newMethod)
        {
            lock(mSyncLock)
            {
                mName = newMethod;
            }
        }
        readonly object mSyncLock = new object();

        PlasticMethods mName;
        readonly long mRequestId;
        readonly string mProtocol;
        readonly string mClientAddress;
        readonly IPAddress mClientIp;
        short mClientBuildNumber;
        bool mIsMethodRetry;
        volatile bool mIsSslCall = false;
        volatile SslProtocols mSslProtocol = SslProtocols.None;
        RepId mRepId = RepId.Invalid;
        string mOrganization;
        uint mOrganizationId;
        volatile Status mStatus = Status.Run;
        Exception mError;
        volatile string mUser;

        readonly DateTime mStartUtc;

        readonly bool mIsLocalOnlyPort;
        readonly bool mIsWebUICall;

        volatile string mDescriptionForInternalMethod;
        volatile bool mbIsAuthenticated = false;
        volatile bool mIsInternalCall = false;

        int mDeserializationTime = 0;
        int mMethodProcessTime = 0;
        int mSerializationTime = 0;
        int mCompressTime = 0;

        /// <summary>
        /// Shared by all instances and incremented atomically, so concurrent constructors never
        /// receive the same RequestId.
        /// </summary>
        static long RequestCount;
    }
}
