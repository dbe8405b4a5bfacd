/*
 * Expands a user's group membership into a list of string SIDs through the Windows Authz API.
 * GetSidGroups resolves the account name to a SID with NetWorkAPI. GetSidGroupsFromSid then opens
 * an Authz resource manager, builds a client context from that SID, and reads the context's group
 * SIDs with a size query followed by a fill call. The native handles and the unmanaged buffer are
 * released in a finally block, and a failed native call becomes an exception carrying the Win32
 * error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Codice.CM.SEIDInfo
{
    public class AuthzAPI
    {
        /// <summary>
        /// Win32 error code for a buffer that is too small; the first size query is expected to
        /// fail with it.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern static bool AuthzInitializeResourceManager(int flags, IntPtr pfnAccessCheck, IntPtr pfnComputeDynamicGroups, IntPtr pfnFreeDynamicGroups, string name, out IntPtr rm);

        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern static bool AuthzInitializeContextFromSid(int Flags, sbyte[] userSid, IntPtr AuthzResourceManager, IntPtr pExpirationTime, LUID Identitifier, IntPtr DynamicGroupArgs, out IntPtr pAuthzClientContext);

        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern static bool AuthzGetInformationFromContext(IntPtr hAuthzClientContext, int InfoClass, int BufferSize, out int pSizeRequired, IntPtr Buffer);

        [DllImport("authz.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        extern static bool AuthzFreeContext(IntPtr AuthzClientContext);

        [DllImport("authz.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        extern static bool AuthzFreeResourceManager(IntPtr rm);

        /// <summary>
        /// The account is looked up against the given domain controller, and the resulting string
        /// SID is turned into the byte form that AuthzInitializeContextFromSid takes.
        /// </summary>
        public static List<string> GetSidGroups(string dc, string userName)
        {
            string osUsernameSid = NetWorkAPI.GetSIDFromName(userName, dc);
            sbyte[] bytes = SidConverter.ConvertToSbyteSid(osUsernameSid);

            return GetSidGroupsFromSid(bytes);
        }

        /// <summary>
        /// Returns one string SID per group in the user's Authz context, in the order the native
        /// array holds them; the list is empty if the size query succeeds without asking for a
        /// buffer.
        /// </summary>
        private static List<string> GetSidGroupsFromSid(sbyte[] sid_bytes)
        {
            List<string> result = new List<string>();
            IntPtr authClientContext = IntPtr.Zero;
            IntPtr authClientResourceManager = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;

            bool success;

            // The resource manager gets only the no-audit flag and the context gets no flags, so
            // SKIP_TOKEN_GROUPS is off and the group list is expanded when the context is built.
            AuthzResourceManagerFlags authzResourceManagerFlags = AuthzResourceManagerFlags.NO_AUDIT;
            AuthzContextFlags authzFlags = AuthzContextFlags.NONE;
            AuthContextInformation infoClass = AuthContextInformation.AuthzContextInfoGroupsSids;

            try
            {
                // Initialize the client resource manager
                success = AuthzInitializeResourceManager(
                                (int)authzResourceManagerFlags,
                                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                System.String.Empty, out authClientResourceManager);

                if (!success)
                    ThrowLastError();

                // Initialize context from user's SID
                // Load the token groups from the authz
                // context. This is where the group list is actually expanded
                success = AuthzInitializeContextFromSid((int)authzFlags, sid_bytes,
                                                    authClientResourceManager,
                                                    IntPtr.Zero, new LUID(),
                                                    IntPtr.Zero,
                                                    out authClientContext);

                if (!success)
                    ThrowLastError();

                // Invoke the method once to find the size of the
                // required buffer
                int buffsize = 0;
                // Passing a zero size and a null buffer makes the call fail and report in buffsize
                // the byte count it needs.
                success = AuthzGetInformationFromContext(
                                        authClientContext,
                                        (int)infoClass,
                                        0, out buffsize,
                                        IntPtr.Zero);

                // Only a failure with error 122 and a positive size goes on to allocation; any
                // other failure throws, and a success here returns the still empty list.
                if (!IsInsufficientBufferException(success, buffsize))
                {
                    if (!success)
                        ThrowLastError();

                    return result;
                }

                // Allocate required buffer
                pInfo = Marshal.AllocHGlobal(buffsize);

                // Retrieve user's groups information
                success = AuthzGetInformationFromContext(
                                            authClientContext,
                                            (int)infoClass, buffsize,
                                            out buffsize, pInfo);
                if (!success)
                    ThrowLastError();

                TOKEN_GROUPS groups = (TOKEN_GROUPS)Marshal.PtrToStructure(
                                                        pInfo,
                                                        typeof(TOKEN_GROUPS));

                // The group entries sit inline right after groupCount, at the offset of the groups
                // field. On 64-bit, TOKEN_GROUPS is 16 bytes (a 4-byte int, 4 bytes of padding and
                // an 8-byte pointer), so 16 - 8 puts the first entry at byte 8; on 32-bit, 8 - 4
                // gives byte 4.
                IntPtr myAcePtr = new IntPtr(pInfo.ToInt64() + (Marshal.SizeOf(typeof(TOKEN_GROUPS)) - Marshal.SizeOf(typeof(IntPtr))));

                for (int i = 0; i < groups.groupCount; i++)
                {
                    SID_AND_ATTR sidaa = (SID_AND_ATTR)Marshal.PtrToStructure(myAcePtr, typeof(SID_AND_ATTR));
                    // Each step advances by the marshaled size of one entry: 16 bytes on 64-bit
                    // (an 8-byte pointer, a 4-byte int and padding) and 8 bytes on 32-bit.
                    myAcePtr = new IntPtr(myAcePtr.ToInt64() + Marshal.SizeOf(typeof(SID_AND_ATTR)));

                    string stringSid = "";
                    // pSid points into pInfo, so the conversion has to happen here, before the
                    // finally block frees that buffer.
                    NetWorkAPI.ConvertSidToStringSid(sidaa.pSid, ref stringSid);
                    result.Add(stringSid);
                }
                return result;
            }
            finally
            {
                // Do cleanup
                if (authClientContext != IntPtr.Zero)
                {
                    // The context is freed before the resource manager it was created from, and
                    // the group buffer last; a handle still at IntPtr.Zero means that step was
                    // never reached.
                    success = AuthzFreeContext(authClientContext);
                    if (!success)
                        ThrowLastError();
                }

                if (authClientResourceManager != IntPtr.Zero)
                {
                    success = AuthzFreeResourceManager(authClientResourceManager);
                    if (!success)
                        ThrowLastError();
                }

                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
            }
        }

        /// <summary>
        /// True only for the expected outcome of the size query: the call failed, reported a
        /// positive size, and the last error is 122.
        /// </summary>
        private static bool IsInsufficientBufferException(
            bool success,
            int pSizeRequired)
        {
            return !success &&
                   pSizeRequired > 0 &&
                   Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER;
        }

        /// <summary>
        /// Reads the last Win32 error left by the preceding native call and keeps the
        /// Win32Exception as the inner exception, so both the numeric code and the system message
        /// survive.
        /// </summary>
        static void ThrowLastError()
        {
            int err = Marshal.GetLastWin32Error();
            Win32Exception rootException = new Win32Exception(err);
            throw new Exception("Authz error " + err.ToString() + ": " + rootException.Message, rootException);
        }

        /// <summary>
        /// Sequential layout puts a count first, followed by the first entry of the inline array;
        /// only the offset of groups is used, never its value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class TOKEN_GROUPS
        {
            public int groupCount;
            public IntPtr groups = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class SID_AND_ATTR
        {
            public IntPtr pSid = IntPtr.Zero;
            public int attrs;
        }

        /// <summary>
        /// Values passed as the InfoClass argument of AuthzGetInformationFromContext; only the
        /// group SIDs class is used here.
        /// </summary>
        enum AuthContextInformation
        {
            AuthzContextInfoUserSid = 1,
            AuthzContextInfoGroupsSids = 2,
        }

        [Flags]
        enum AuthzResourceManagerFlags
        {
            NONE = 0,
            NO_AUDIT = 0x1,
            INITIALIZE_UNDER_IMPERSONATION = 0x2,
            VALID_INIT_FLAGS = 0x3,
        }

        [Flags]
        enum AuthzContextFlags
        {
            NONE = 0,
            SKIP_TOKEN_GROUPS = 0x2,
            REQUIRE_S4U_LOGON = 0x4,
            COMPUTE_PRIVILEGES = 0x8,
        }

        /// <summary>
        /// Passed zeroed as the context identifier.
        /// </summary>
        struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }
    }
}
