/*
 * Wraps netapi32 and advapi32 calls that find the domain controller and translate between account
 * names and SIDs. A single shared instance looks up the local machine's domain controller once, on
 * first request, and caches its address. GetSIDFromName and GetNameFromSID both call the lookup
 * function at least twice: first with empty buffers to learn the sizes, then with buffers of those
 * sizes. Both retry while the RPC server is unavailable. AuthzAPI relies on GetSIDFromName and
 * ConvertSidToStringSid to feed and read its group query.
 */
#region Import Clauses
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Threading;

using Codice.LogWrapper;

using Codice.CM.Common;
#endregion

namespace  Codice.CM.SEIDInfo
{
    public class NetWorkAPI
    {
        ///////////////////////
        //SINGLETON
        ///////////////////////
        private NetWorkAPI()
        {
            // Resolves the controller for the machine's own domain; the cached value is null when
            // none is found or the lookup throws.
            mDomainController = GetDomainController();
        }

        /// <summary>
        /// The instance, and with it the domain controller lookup, is created on the first call and
        /// reused afterwards.
        /// </summary>
        public static NetWorkAPI Get()
        {
            if (mInstance == null)
                mInstance = new NetWorkAPI();

            return mInstance;
        }

        ///////////////////////
        //fields
        //////////////////////
        public string DomainController { get { return mDomainController; } }


        /**
         * The GuidAsClass has been introduced to be able to pass NULL to a function that expects
         * the Guid. We cannot pass NULL (as we wouldn't to do that when invoking pure .NET code)
         * however we are designing a class that is just a "view" of the underlying native code, so
         * it is desirable to be able to pass NULLs to the method... so we go ugly here... We "mark" a class
         * as compatible with UnmanagedType.Struct so that you can pass NULL, however that will only
         *  be compatible with that specific UnmanagedType (.Struct as is "unmanaged struct") and also
         *  set the type of the unmanaged class (the [StructLayout(LayoutKind.Sequential)] so that .NET
         *  knows how to serialize adequately this class.
         */
        [StructLayout(LayoutKind.Sequential)]
        public class GuidAsClass 
        {
            public Guid DomainGuid;
        } 
        /**
         * This struct is generic enough to cover the various forms of the DsGetDcName call. We receive
         * all what we need as string (DomainControllerName is more than likely the only one we need)
         * from now on we do not have to do anything more that return these values (some array copiing
         * will be required as they are defined as LPTSTRs).
         */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] 
        private struct DOMAIN_CONTROLLER_INFO
        {
            /// <summary>
            /// Field order mirrors the native structure because PtrToStructure copies it member by
            /// member; the string fields are read from native pointers into managed strings.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        
        //********************************
        //netapi32 functions

        [DllImport("netapi32.dll")]
        public static extern int NetUserEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                            int level,
                                            int filter,
                                            out IntPtr bufptr,
                                            int prefmaxlen,
                                            out int entriesread,
                                            out int totalentries,
                                            out int resumehandle);

        [DllImport("netapi32.dll")]
        public static extern int NetGroupEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                     int level,
                                     out IntPtr bufptr,
                                     int prefmaxlen,
                                     out int entriesread,
                                     out int totalentries,
                                     out int resumehandle);

        [DllImport("netapi32.dll")]
        public static extern int NetLocalGroupEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                     int level,
                                     out IntPtr bufptr,
                                     int prefmaxlen,
                                     out int entriesread,
                                     out int totalentries,
                                     out int resumehandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        public static extern int DsGetDcName( [MarshalAs(UnmanagedType.LPTStr)] string ComputerName,
                                              [MarshalAs(UnmanagedType.LPTStr)] string DomainName,
                                              [In] GuidAsClass DomainGuid,
                                              [MarshalAs(UnmanagedType.LPTStr)] string SiteName,
                                              int Flags,
                                              out IntPtr pDCI );

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("netapi32.dll")]
        public static extern int NetUserGetGroups([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                                  [MarshalAs(UnmanagedType.LPWStr)] string username,
                                                  int level,
                                                  out IntPtr bufptr,
                                                  int prefmaxlen,
                                                  out int entriesread,
                                                  out int totalentries);

        [DllImport("netapi32.dll")]
        public static extern int NetGroupGetUsers([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                                   [MarshalAs(UnmanagedType.LPWStr)] string groupname,
                                                   int level,
                                                   out IntPtr bufptr,
                                                   int prefmaxlen,
                                                   out int entriesread,
                                                   out int totalentries,
                                                   out int resumehandle);

        [DllImport("netapi32.dll")]
        public static extern int NetUserGetLocalGroups([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                                       [MarshalAs(UnmanagedType.LPWStr)] string username,
                                                       int level,
                                                       int flags,
                                                       out IntPtr bufptr,
                                                       int prefmaxlen,
                                                       out int entriesread,
                                                       out int totalentries);

        [DllImport("netapi32.dll")]
        public static extern int NetLocalGroupGetMembers([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                       [MarshalAs(UnmanagedType.LPWStr)] string localgroupname,
                                       int level,
                                       out IntPtr bufptr,
                                       int prefmaxlen,
                                       out int entriesread,
                                       out int totalentries,
                                       out int resumehandle);

        /// <summary>
        /// The SID is an IntPtr, so the first call can pass IntPtr.Zero with zero sizes and get the
        /// required sizes back through cbSid and cbReferencedDomainName.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountName
        (
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
            [In, MarshalAs(UnmanagedType.LPTStr)] string accountName,
            IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out SID_NAME_USE use
        );

        /// <summary>
        /// The name and domain buffers are StringBuilders whose capacity GetNameFromSID sets from
        /// the character counts returned by a first, failing call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid
        (
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
            IntPtr sid,
            [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name,
            ref int cbName,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out SID_NAME_USE use
        );

        /// <summary>
        /// Writes the string form of a native SID into pStringSid; both the Authz group reader and
        /// GetSIDFromName use it.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid
        (
            IntPtr sid,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid
        );

        /// <summary>
        /// Sets sid to a native SID built from its string form; GetNameFromSID releases that
        /// pointer in its finally block.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid
        (
            [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
            ref IntPtr sid
        );


        #region "Structs"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_USER_INFO_0
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string grui0_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string grpi1_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string grpi1_comment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            public string groupname;
        }

        /// <summary>
        /// Layout for local group member records: the SID stays a native pointer, while the name is
        /// copied into a managed string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_MEMBERS_INFO_1
        {
            public IntPtr lgrmi1_sid;
            public SID_NAME_USE lgrmi1_sidusage;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lgrmi1_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_0
        {
            public string usri0_name;
        }
        #endregion

        /// <summary>
        /// Flag for NetUserGetLocalGroups that asks for the groups a user belongs to indirectly as
        /// well as directly.
        /// </summary>
        public const int LG_INCLUDE_INDIRECT = 1;

        /// <summary>
        /// A null domain name asks for a controller of the computer's own domain.
        /// </summary>
        private static string GetDomainController() { return GetDomainController(null); }

        /// <summary>
        /// Returns the address of a domain controller for domainName in "\\" form, or null when
        /// none is found or the lookup throws.
        /// </summary>
        public static string GetDomainController(string domainName)
        {
            IntPtr ptrNetApi = System.IntPtr.Zero;
            string strDomainController = null;
            try
            {
                // Success is judged by reading the result: an exception while reading it is caught
                // below and treated as no domain controller, and an empty address is handled after
                // the try.
                DOMAIN_CONTROLLER_INFO dci;
                // PDCI receives a buffer owned by netapi32. PtrToStructure copies its strings into
                // dci before NetApiBufferFree releases it, so those two steps have to stay in this
                // order.
                IntPtr PDCI = IntPtr.Zero;

                //First P/Invoke call. Get Domain Controller
                DsGetDcName(null, domainName, null, null, 0, out PDCI);
                
                //copy Memory from pointer to structure
                dci = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(PDCI, typeof(DOMAIN_CONTROLLER_INFO));  
                
                //Free Netapi pointer
                NetApiBufferFree(PDCI);
                // Cleared once the buffer has been freed.
                PDCI = System.IntPtr.Zero;


                string auxString = "Forest : " + dci.DnsForestName + "\r\n";
                auxString = auxString + "DC-Site: " + dci.DomainControllerName + "\r\n";
                auxString = auxString + " Client: " + dci.ClientSiteName + "\r\n";

                log.Debug(auxString);
                          
                // The address, not the name, becomes the result.
                strDomainController = dci.DomainControllerAddress;
            }
            catch(System.Exception)
            {
                //Have no Domain Controller. We are on in a WorkGroup or not register into a DomainController.
                //Not throw any exception but we can control later.

                log.Error("Error getting domain controller. Assuming that there is no Domain Controller");

                return null;
            }
            finally
            {
                if( !ptrNetApi.Equals(IntPtr.Zero) )
                    NetApiBufferFree(ptrNetApi);
            }

            // A missing or empty address is logged and reported as null, the same as a failed
            // lookup.
            if((strDomainController == null)||(strDomainController == string.Empty))
            {
                log.Info("There is no Domain Controller on this machine");

                return null;
            }
            else
            {
                log.Info("Found Domain Controller: " + strDomainController);

                // Turns the address into UNC form: "dc01" becomes "\\dc01", while text that
                // already starts with a backslash is left as it is.
                if (!strDomainController.StartsWith("\\"))
                {
                    strDomainController = "\\\\" + strDomainController;
                }

                return strDomainController;
            }
        }

        /// <summary>
        /// Same lookup as the three-argument overload, with the group flag discarded.
        /// </summary>
        public static string GetSIDFromName(string name, string dc)
        {
            bool isGroup;
            return GetSIDFromName(name, dc, out isGroup);
        }

        /// <summary>
        /// Returns the string SID for name as resolved on dc, or null if the lookup fails; isGroup
        /// tells whether the account is a group or an alias.
        /// </summary>
        public static string GetSIDFromName(string name, string dc, out bool isGroup)
        {
            isGroup = false;

            IntPtr sid = IntPtr.Zero;
            int sidLength = 0;
            int domainLength = 0;
            SID_NAME_USE peUse = SID_NAME_USE.SidTypeUnknown;

            StringBuilder domainName = new StringBuilder();

            int error = 0;
            string stringSID = "";
            bool isOk = false;
            int retries = 0;

            // The first pass runs with a zero SID pointer and zero sizes, so it fails with 122 and
            // fills sidLength and domainLength; the buffers are then allocated and the loop calls
            // again.
            while (!isOk)
            {
                isOk = NetWorkAPI.LookupAccountName(dc, name, sid, ref sidLength, domainName, ref domainLength, out peUse);
                if (!isOk)
                {
                    error = Marshal.GetLastWin32Error();

                    switch (error)
                    {
                        //ERROR_INSUFFICIENT_BUFFER
                        case 122:
                            // domainLength counts characters and sets the StringBuilder capacity,
                            // while sidLength is the byte count for the unmanaged SID buffer.
                            domainName = new StringBuilder(domainLength);
                            sid = Marshal.AllocHGlobal(sidLength);
                            break;

                        //The trust relationship between the primary domain and the trusted domain failed.
                        case 1332:
                            Marshal.FreeHGlobal(sid);
                            log.ErrorFormat(
                                    "Can't solve the SID for {0}. {1}", name,
                                    new Win32Exception(error).Message);

                            return null;

                        //RPC server is unavailable
                        case 1722:
                            // With 25 retries allowed and a fixed 2500 ms pause, the lookup gives
                            // up on the 26th failing call after about 62.5 seconds of waiting.
                            if (retries >= MAX_CONEXION_RETRIES)
                            {
                                Marshal.FreeHGlobal(sid);
                                log.ErrorFormat(
                                    "Can't solve the SID for {0}. {1}", name,
                                    new Win32Exception(error).Message);
                                return null;
                            }
                            Thread.Sleep(2500);
                            retries += 1;
                            break;

                        default:
                            Marshal.FreeHGlobal(sid);
                            log.ErrorFormat(
                                    "Can't solve the SID for {0}. {1}", name,
                                    new Win32Exception(error).Message);

                            return null;
                    }
                    // Any error other than an RPC outage restarts the retry count; only 122 gets
                    // this far, since the other cases return.
                    if (error != 1722)
                    {
                        retries = 0;
                    }
                }
            }

            try
            {
                try
                {
                    // If the native conversion throws, the SID bytes are copied out and converted
                    // by SidConverter instead.
                    ConvertSidToStringSid(sid, ref stringSID);
                }
                catch(System.Exception ex)
                {
                    log.ErrorFormat(
                        "Error trying to solve the SID for {0}. {1}. Retrying with a ad-hoc function", name,
                        Localization.GetCorrectExceptionMessage(ex.Message));

                    // sidLength is the byte size reported by the first lookup call, which is also
                    // the size of the buffer the SID sits in.
                    byte[] sidAsBytes = new byte[sidLength];
                    Marshal.Copy(sid, sidAsBytes, 0, sidLength);

                    stringSID = SidConverter.ConvertToStringSid(sidAsBytes);
                }

                // peUse comes from the lookup call that succeeded.
                isGroup = IsGroupType(peUse);
                return stringSID;
            }
            finally
            {
                // The SID buffer from AllocHGlobal is released once its string form has been
                // built, whichever conversion path was taken.
                Marshal.FreeHGlobal(sid);
            }
        }

        /// <summary>
        /// Groups, well-known groups and aliases count as groups; users, domains and the other
        /// kinds do not.
        /// </summary>
        private static bool IsGroupType(SID_NAME_USE sidType)
        {
            return sidType == SID_NAME_USE.SidTypeGroup
                || sidType == SID_NAME_USE.SidTypeWellKnownGroup
                || sidType == SID_NAME_USE.SidTypeAlias;
        }

        /// <summary>
        /// Same lookup, with the domain name discarded.
        /// </summary>
        public static string GetNameFromSID(string sid, string dc)
        {
            string domain;
            return GetNameFromSID(sid, dc, out domain);
        }

        /// <summary>
        /// Returns the account name for a string SID as resolved on dc and sets domain to its
        /// domain name; on any failure it returns the input SID text unchanged and leaves domain
        /// null.
        /// </summary>
        public static string GetNameFromSID(string sid, string dc, out string domain)
        {
            domain = null;
            IntPtr pszSID = IntPtr.Zero;

            int cchName = 0;
            int cchReferencedDomainName = 0;

            SID_NAME_USE peUse;

            StringBuilder domainName = new StringBuilder();
            int error = 0;
            StringBuilder name = new StringBuilder();

            bool converted;

            try
            {
                // An exception here returns before the try block below is entered, so its finally
                // never runs for this path.
                converted = ConvertStringSidToSid(sid, ref pszSID);
            }
            catch(System.Exception ex)
            {
                log.ErrorFormat(
                    "Error trying to retrieve a SID from {0}. {1}", sid,
                    Localization.GetCorrectExceptionMessage(ex.Message));
                return sid;
            }

            try
            {
                if (!converted)
                {
                    error = Marshal.GetLastWin32Error();
                    log.ErrorFormat("Error {0}", new Win32Exception(error).Message);
                    return sid;
                }

                bool isOk;
                int retries = 0;

                // Same two-pass pattern as GetSIDFromName: the first call with empty builders
                // fails with 122 and reports cchName and cchReferencedDomainName, which size the
                // builders for the next call.
                do
                {
                    isOk = NetWorkAPI.LookupAccountSid(dc, pszSID, name, ref cchName, domainName, ref cchReferencedDomainName, out peUse);
                    // The last error is read after every call but is only consulted when the call
                    // fails.
                    error = Marshal.GetLastWin32Error();

                    if (!isOk)
                    {
                        switch (error)
                        {
                            //ERROR_INSUFFICIENT_BUFFER
                            case 122:
                                domainName = new StringBuilder(cchReferencedDomainName);
                                name = new StringBuilder(cchName);
                                break;

                            //No domain found...
                            case 1332:
                                return sid;

                            //RPC server is unavailable
                            case 1722:
                                if (retries >= MAX_CONEXION_RETRIES)
                                {
                                    return sid;
                                }
                                // The pause grows by 100 ms per retry (0, 100, 200, up to 2400
                                // ms), so 25 retries add up to 30 seconds before the next RPC
                                // failure returns the SID.
                                Thread.Sleep(WAITING_FOR_NEXT_RETRY_FACTOR * retries);
                                retries += 1;
                                break;

                            default:
                                return sid;
                        }
                        if (error != 1722)
                        {
                            retries = 0;
                        }
                    }
                }
                while (!isOk);

                domain = domainName.ToString();
                return name.ToString();
            }
            finally
            {
                // Releases the native SID from ConvertStringSidToSid on every exit from the block
                // above.
                Marshal.FreeHGlobal(pszSID);
            }
        }

        /// <summary>
        /// Shared by both lookups: GetSIDFromName pairs it with a fixed 2500 ms pause, and
        /// GetNameFromSID with a growing one.
        /// </summary>
        private const int MAX_CONEXION_RETRIES = 25;
        private const int WAITING_FOR_NEXT_RETRY_FACTOR = 100;

        /// <summary>
        /// Set on the first call to Get.
        /// </summary>
        static NetWorkAPI mInstance = null;

        /// <summary>
        /// UNC-form controller address found when the instance was built, or null.
        /// </summary>
        string mDomainController = null;

        /// <summary>
        /// Shared logger for the static lookups and the singleton.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger("NetWorkAPI");
    }
}
