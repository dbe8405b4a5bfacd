using System;
using System.Collections.Generic;
using System.Net;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    /// <summary>
    /// Process-wide bookkeeping for server method calls, reached through a lazily created instance.
    /// </summary>
    public class CallLog
    {
        /// <summary>
        /// Pluggable sink for per-call traffic totals; EndMethod feeds it only for calls with an
        /// organization that are not marked internal.
        /// </summary>
        public interface ITransferredBytesLogger
        {
            void Log(
                string organization,
                IPAddress clientIp,
                string user,
                RepId repId,
                ulong receivedBytes,
                ulong sentBytes);
        }


        /// <summary>
        /// Signature of the optional telemetry hook; EndMethod passes it the same timing and byte
        /// values that it writes to the log.
        /// </summary>
        public delegate void EndMethodCall(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime);

        /// <summary>
        /// Starts tracking a call whose real method is not known yet: it is registered as
        /// InternalUnknownYet with build number -1, no retry flag and the given status.
        /// GetNameFromMethodCall logs such a call as "Unknown" unless its name is later replaced
        /// through Complete or UpdateMethod.
        /// </summary>
        public static PlasticMethodCall StartMethodNoNameYet(
            string protocol,
            string clientAddress,
            IPAddress clientIp,
            bool bLocalOnlyServer,
            bool bIsWebUICall,
            PlasticMethodCall.Status status)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                protocol,
                PlasticMethods.InternalUnknownYet,
                clientAddress,
                clientIp,
                -1, false, bLocalOnlyServer, bIsWebUICall);

            methodCall.SetStatus(status);
            return methodCall;
        }

        public static PlasticMethodCall StartReplicationMethod(string description, string clientAddress, short clientBuildNumber, bool bIsMethodRetry, bool bLocalOnlyServer)
        {
            IPAddress ip;
            // The result of TryParse is ignored; when the address is not a valid IP, ip is left
            // null and the call is recorded with a null ClientIp.
            IPAddress.TryParse(clientAddress, out ip);

            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.REPLICATOR_DAEMON,
                PlasticMethods.Internal,
                clientAddress,
                ip,
                clientBuildNumber,
                bIsMethodRetry,
                bLocalOnlyServer, false);

            methodCall.SetDescriptionForInternalMethod(description);
            return methodCall;
        }

        /// <summary>
        /// Web UI read-only calls are tagged as web UI calls, and their log name is the method name
        /// with "webui-" in front, e.g. "webui-X" for "X".
        /// </summary>
        public static PlasticMethodCall StartWebUiReadOnlyMethod(
            string methodName, string clientAddress, IPAddress clientIp)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.WEB,
                PlasticMethods.InternalReadOnly,
                clientAddress,
                clientIp, 0, false, false, true);

            methodCall.SetDescriptionForInternalMethod(
                "webui-" + methodName);
            return methodCall;
        }

        public static PlasticMethodCall StartDevOpsReadonlyMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.DEVOPS,
                PlasticMethods.InternalReadOnly,
                "127.0.0.1", IPAddress.Loopback, 0, false, false, false);

            methodCall.SetDescriptionForInternalMethod("DevOps-Readonly");
            return methodCall;
        }

        public static PlasticMethodCall StartDevOpsMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.DEVOPS,
                PlasticMethods.Internal,
                "127.0.0.1", IPAddress.Loopback, 0, false, false, false);

            methodCall.SetDescriptionForInternalMethod("DevOps");
            return methodCall;
        }

        public static PlasticMethodCall StartJobMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.JOB,
                PlasticMethods.Internal,
                "127.0.0.1", IPAddress.Loopback, 0, false, false, true);

            methodCall.SetDescriptionForInternalMethod("Job");
            return methodCall;
        }

        /// <summary>
        /// Only this starter marks the call as internal, which later stops EndMethod from reporting
        /// its bytes to the transferred-bytes logger.
        /// </summary>
        public static PlasticMethodCall StartInternalMethod(
            string methodName)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.LOCAL,
                PlasticMethods.Internal,
                "127.0.0.1", IPAddress.Loopback, 0, false, false, true);

            methodCall.SetDescriptionForInternalMethod(
                "internal-" + methodName);

            methodCall.SetAsInternalCall();

            return methodCall;
        }

        public static PlasticMethodCall StartGitServerMethod(
            string clientAddress,
            bool bIsHttp)
        {
            // The protocol label depends on bIsHttp, while the IP is always Loopback; only
            // clientAddress carries the real remote address.
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                bIsHttp ? PlasticMethodCall.Protocols.GIT_HTTP : PlasticMethodCall.Protocols.GIT,
                PlasticMethods.Internal,
                clientAddress,
                IPAddress.Loopback, 0, false, false, false);

            methodCall.SetDescriptionForInternalMethod("GitServer");
            return methodCall;
        }

        /// <summary>
        /// Finishes a call: it deregisters the call, then builds its display name, runs telemetry,
        /// writes one formatted log line, adds the call to monitor statistics and finally may
        /// report traffic. A null call, or one that End refuses, produces none of these.
        /// </summary>
        public static void EndMethod(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            if (methodCall == null)
                return;

            // When RunningMethodCalls.End returns false, the method stops here, so nothing is
            // logged, reported or counted for that call.
            if (!Get().mRunningMethods.End(methodCall))
                return;

            string name = GetNameFromMethodCall(methodCall);

            // Retries are made visible in the log, e.g. a call named "X" with IsMethodRetry set
            // logs as "retry-X".
            if (methodCall.IsMethodRetry)
                name = "retry-" + name;

            string user = methodCall.UserName;

            // With an organization the user column reads "organization:user", e.g. "acme" and
            // "alice" give "acme:alice"; otherwise it is the bare user name, which may be null.
            if (!string.IsNullOrEmpty(methodCall.Organization))
            {
                user = methodCall.Organization + ":" + user;
            }

            if (Get().mEndMethodCallTelemetry != null)
            {
                Get().mEndMethodCallTelemetry(methodCall, conn,
                    recvBytes, recvTime, sentBytes, sendTime, processMessageTime, queuedTime);
            }

            // The SSL column shows the negotiated protocol only for SSL calls and "none"
            // otherwise; the repid column is empty while RepId is still RepId.Invalid.
            Get().mCallLog.InfoFormat(
                "conn: {0,5} protocol:{1, -12} sec:{2,-6} recb:{3,8}|rect:{4,4}|sentb:{5, 8}|sendt:{6, 4}|queuedt:{7,8}|prt:{8,8}|rq:{9,5}|dest:{10,4}|mt:{11,8}|sert:{12,4}|zip:{13,4}|{14,16}|repid:{15}|user:{16}|{17}",
                conn,
                methodCall.Protocol,
                methodCall.IsSslCall ? methodCall.SslProtocol.ToString() : "none",
                recvBytes, recvTime, sentBytes, sendTime,
                queuedTime,
                processMessageTime,
                methodCall.RequestId,
                methodCall.DeserializationTime,
                methodCall.MethodProcessTime,
                methodCall.SerializationTime,
                methodCall.CompressTime,
                methodCall.ClientAddress,
                methodCall.RepId.Equals(RepId.Invalid) ? string.Empty : methodCall.RepId.ToString(),
                user,
                name);

            // Monitor stats receive the processing time and the combined transfer time as ints,
            // e.g. recvTime 3 and sendTime 5 are recorded as 8, stamped with the current UTC time.
            mMonitorStats.Add(methodCall, (int)processMessageTime, (int)(recvTime + sendTime), DateTime.UtcNow);

            // The traffic report needs an organization, a non-internal call and a registered
            // logger; missing any of these ends the method here.
            if (string.IsNullOrEmpty(methodCall.Organization))
                return;

            if (methodCall.IsInternalCall)
                return;

            if (Get().mTransferredBytesLogger == null)
                return;

            // The user is reported only for authenticated calls, with an empty string otherwise,
            // and the byte counts are cast from long to ulong.
            Get().mTransferredBytesLogger.Log(
                methodCall.Organization,
                methodCall.ClientIp,
                methodCall.IsAuthenticatedCall ? methodCall.UserName : string.Empty,
                methodCall.RepId,
                (ulong)recvBytes,
                (ulong)sentBytes);
        }

        /// <summary>
        /// These per-thread helpers delegate to RunningMethodCalls, which ties a call to the
        /// calling thread so code further down can find it without it being passed along.
        /// </summary>
        public static void RegisterMethodCallOnCurrentThread(PlasticMethodCall methodCall)
        {
            Get().mRunningMethods.RegisterMethodCallOnCurrentThread(methodCall);
        }

        public static bool TryGetMethodCallRegisteredOnCurrentThread(
            out PlasticMethodCall methodCall)
        {
            return Get().mRunningMethods.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);
        }

        /// <summary>
        /// Convenience form of the Try variant that returns null when no call is registered on this
        /// thread.
        /// </summary>
        public static PlasticMethodCall GetMethodCallRegisteredOnCurrentThread()
        {
            PlasticMethodCall result;
            return TryGetMethodCallRegisteredOnCurrentThread(out result) ? result : null;
        }

        public static void UnregisterMethodCallFromCurrentThread()
        {
            Get().mRunningMethods.UnregisterMethodCallFromCurrentThread();
        }

        public static List<PlasticMethodCall> GetRunningMethodCalls()
        {
            return Get().mRunningMethods.GetRunningMethodCalls();
        }

        public static List<PlasticMethodCall> GetRunningMethodCallsForOrganization(uint orgId)
        {
            return Get().mRunningMethods.GetRunningMethodCallsForOrganization(orgId);
        }

        public static List<PlasticMethodCall> GetRunningMethodCallsForRepository(uint orgId, RepId repId)
        {
            return Get().mRunningMethods.GetRunningMethodCallsForRepository(orgId, repId);
        }

        public static void RegisterTransferredBytesLogger(CallLog.ITransferredBytesLogger logger)
        {
            Get().mTransferredBytesLogger = logger;
        }

        /// <summary>
        /// Unlike the minute and method-list queries, this one also passes the calls still running,
        /// and it takes the current time itself instead of receiving it.
        /// </summary>
        public static MonitorStats.Data GetLastHourData()
        {
            return mMonitorStats.GetLastHourData(GetRunningMethodCalls(), DateTime.UtcNow);
        }

        public static MonitorStats.CurrentData GetLastMinuteData(DateTime utcNow)
        {
            return mMonitorStats.GetCurrentData(utcNow);
        }

        public static MonitorStats.MethodList GetLastMethodList(DateTime utcNow)
        {
            return mMonitorStats.GetMethodList(utcNow);
        }

        public static void RegisterMethodCallTelemetryClient(EndMethodCall endMethodCallTelemetry)
        {
            Get().mEndMethodCallTelemetry = endMethodCallTelemetry;
        }

        /// <summary>
        /// Placeholder and internal method ids are resolved here because their enum names mean
        /// nothing; every other id is looked up in the table that the constructor fills from the
        /// enum.
        /// </summary>
        public static string GetNameFromMethodCall(PlasticMethodCall methodCall)
        {
            switch (methodCall.Name)
            {
                case PlasticMethods.InternalUnknownYet:
                    return "Unknown";

                case PlasticMethods.InternalReadOnly:
                case PlasticMethods.Internal:
                    return methodCall.DescriptionForInternalMethod;
            }

            return Get().mMethodToString[methodCall.Name];
        }

        public static string MethodNameToString(PlasticMethods method)
        {
            return Get().mMethodToString[method];
        }

        /// <summary>
        /// With no call context both organization and user are cleared; the organization id is
        /// always set to 0 here, and a context without credentials leaves the user null.
        /// </summary>
        internal static void SetCallerInfo(
            PlasticMethodCall methodCall, ICmCallContextMessage cmCallContext)
        {
            if (cmCallContext == null)
            {
                methodCall.SetOrganization(null, 0);
                methodCall.SetCurrentUserFromSeid(null);
                return;
            }

            methodCall.SetOrganization(cmCallContext.Organization, 0);

            methodCall.SetCurrentUserFromSeid(
                cmCallContext.UserCredentials == null
                ? null
                : cmCallContext.UserCredentials.User);
        }

        /// <summary>
        /// Caches the ToString of every PlasticMethods value once, so logging a call does not
        /// format the enum each time.
        /// </summary>
        CallLog()
        {
            foreach(PlasticMethods method in Enum.GetValues(typeof(PlasticMethods)))
                mMethodToString.Add(method, method.ToString());
        }

        /// <summary>
        /// Creates the single instance on first use; every static member above goes through it,
        /// apart from the statistics field.
        /// </summary>
        static CallLog Get()
        {
            if (mInstance == null)
                mInstance = new CallLog();

            return mInstance;
        }

        readonly ILog mCallLog = LogManager.GetLogger("ChannelCall");
        readonly RunningMethodCalls mRunningMethods = new RunningMethodCalls();

        readonly Dictionary<PlasticMethods, string> mMethodToString = new Dictionary<PlasticMethods, string>();

        /// <summary>
        /// Volatile because the register methods may replace these hooks while other threads are
        /// ending calls and reading them.
        /// </summary>
        volatile ITransferredBytesLogger mTransferredBytesLogger;
        volatile EndMethodCall mEndMethodCallTelemetry;

        static CallLog mInstance = null;
        /// <summary>
        /// Statistics are kept in a static field outside the lazily created instance, so they exist
        /// before Get is first called.
        /// </summary>
        static MonitorStats mMonitorStats = new MonitorStats();
    }
}
