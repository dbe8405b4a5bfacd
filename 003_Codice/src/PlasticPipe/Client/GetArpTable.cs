/*
 * Looks up the hardware (MAC) address that the local ARP table holds for an IP address, reading
 * that table in a different way on each platform. TryGetPhysicalAddress picks a reader by
 * platform, asks it for the whole table as a list of Entry pairs, and scans that list for the
 * first matching IP. The Windows reader calls GetIpNetTable twice, first for the size and then for
 * the data. The macOS reader does the same with sysctl and walks the returned routing messages.
 * The Linux reader parses /proc/net/arp line by line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

using Codice.Utils;

namespace PlasticPipe.Client
{
    public static class GetArpTable
    {
        /// <summary>
        /// Rebuilds the full table on every call, so each lookup pays for a native query or a file
        /// read. Errors from the platform readers are not caught here and reach the caller.
        /// </summary>
        public static bool TryGetPhysicalAddress(IPAddress ip, out PhysicalAddress mac)
        {
            List<Entry> entries;

            // The macOS check comes before the Windows check, and any other platform falls through
            // to the Linux reader, which opens /proc/net/arp.
            if (PlatformIdentifier.IsMac())
            {
                entries = ForMacOs.Get();
            }
            else if (PlatformIdentifier.IsWindows())
            {
                entries = ForWindows.Get();
            }
            else
            {
                // must be Linux...
                entries = ForLinux.Get();
            }

            // The first entry whose address equals ip wins, so a duplicate IP later in the list is
            // never returned.
            foreach (Entry entry in entries)
            {
                if (entry.IPAddress.Equals(ip))
                {
                    mac = entry.PhysicalAddress;
                    return true;
                }
            }

            // The out value is null whenever false is returned, including when the table is empty.
            mac = null;
            return false;
        }

        /// <summary>
        /// Represents an entry in the ARP table.
        /// </summary>
        internal class Entry
        {
            internal readonly IPAddress IPAddress;
            internal readonly PhysicalAddress PhysicalAddress;

            internal Entry(IPAddress ip, PhysicalAddress mac)
            {
                IPAddress = ip;
                PhysicalAddress = mac;
            }
        }

        /// <summary>
        /// Reads the IPv4 ARP table through the native IP helper library and skips rows that have
        /// no hardware address.
        /// </summary>
        internal static class ForWindows
        {
            /// <summary>
            /// Must equal the length of the fixed bPhysAddr array in MIB_IPNETROW, or the
            /// marshalled row size no longer matches the native row.
            /// </summary>
            private const int MAXLEN_PHYSADDR = 8;
            private const int ERROR_INSUFFICIENT_BUFFER = 122;

            [DllImport("iphlpapi.dll")]
            private static extern int GetIpNetTable(
                IntPtr pIpNetTable,
                ref int pdwSize,
                bool bOrder);

            /// <summary>
            /// Field order and sizes must mirror the native row exactly, because rows are read from
            /// raw memory at offsets of Marshal.SizeOf of this struct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct MIB_IPNETROW
            {
                public int dwIndex;
                public int dwPhysAddrLen;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAXLEN_PHYSADDR)]
                public byte[] bPhysAddr;
                /// <summary>
                /// Read straight from memory and handed to IPAddress(long), which takes the address
                /// bytes in this same stored order.
                /// </summary>
                public uint dwAddr;
                public int dwType;
            };

            /// <summary>
            /// Retrieves information from the ARP table.
            /// </summary>
            /// <returns>A list containing IP - MAC mapping.</returns>
            internal static List<Entry> Get()
            {
                int bytesNeeded = 0;
                // The first call passes no buffer and a size of 0 only to learn how many bytes are
                // needed. Any result other than ERROR_INSUFFICIENT_BUFFER, success included, is
                // thrown as a Win32Exception.
                int result = GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

                if (result != ERROR_INSUFFICIENT_BUFFER)
                {
                    // Throw an exception.
                    throw new Win32Exception(result);
                }

                IntPtr buffer = IntPtr.Zero;
                List<Entry> retVal = new List<Entry>();

                try
                {
                    // Allocate the memory, do it in a try/finally block, to ensure
                    // that it is released.
                    buffer = Marshal.AllocCoTaskMem(bytesNeeded);

                    // Make the call again. If it did not succeed, then throw an exception.
                    result = GetIpNetTable(buffer, ref bytesNeeded, false);

                    // The second call fills the buffer. It can still fail, for example if the
                    // table grew between the two calls, and then the error is thrown.
                    if (result != 0)
                    {
                        // Throw an exception.
                        throw new Win32Exception(result);
                    }

                    // Get the rows.
                    int entries = Marshal.ReadInt32(buffer);

                    // The first row begins just past the leading count.
                    IntPtr currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));
                    MIB_IPNETROW[] table = new MIB_IPNETROW[entries];

                    for (int index = 0; index < entries; index++)
                    {
                        // Row i starts at 4 + i × 24 bytes: 4 for the count, and 24 for a row made
                        // of four 4-byte fields plus the 8-byte array. Row 2 therefore starts 52
                        // bytes into the buffer.
                        table[index] = (MIB_IPNETROW)Marshal.PtrToStructure(
                            new IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))),
                            typeof(MIB_IPNETROW));
                    }

                    for (int index = 0; index < entries; index++)
                    {
                        MIB_IPNETROW row = table[index];

                        // we ignore the entries that don't have this information
                        if (row.dwPhysAddrLen == 0)
                        {
                            continue;
                        }

                        IPAddress ip = new IPAddress(row.dwAddr);
                        // Only dwPhysAddrLen bytes are kept, so a 6-byte address takes the first 6
                        // bytes of the 8-byte array.
                        byte[] physAddr = new byte[row.dwPhysAddrLen];
                        Array.Copy(row.bPhysAddr, 0, physAddr, 0, physAddr.Length);

                        PhysicalAddress mac = new PhysicalAddress(physAddr);

                        retVal.Add(new Entry(ip, mac));
                    }

                    return retVal;
                }
                finally
                {
                    // Release the memory.
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
        }

        /// <summary>
        /// Reads ARP entries through sysctl as a packed sequence of routing messages. Each message
        /// is an rt_msghdr, then a sockaddr_inarp, then a sockaddr_dl.
        /// </summary>
        internal static class ForMacOs
        {
            internal static List<Entry> Get()
            {
                // The sysctl name selects the network routing entries of the IPv4 family that
                // carry the RTF_LLINFO flag.
                int[] mib =
                {
                    Sysctl.CLT_NET,
                    Socket.AF_ROUTE,
                    0,
                    Socket.AF_INET,
                    Socket.NET_RT_FLAGS,
                    Route.RTF_LLINFO
                };

                IntPtr lengthPtr = IntPtr.Zero;

                // The first call passes no buffer, so sysctl only writes the needed byte count
                // into lengthPtr, which is pointer-sized like the native length.
                if (Sysctl.sysctl(mib, (uint) mib.Length, IntPtr.Zero, ref lengthPtr, IntPtr.Zero, IntPtr.Zero) < 0)
                    throw new Exception("sysctl: unable to estimate routing table size");

                List<Entry> retVal = new List<Entry>();

                IntPtr buf = Marshal.AllocHGlobal(lengthPtr);

                try
                {
                    // The second call fills the buffer and updates lengthPtr to the number of
                    // bytes actually written, and that count sets where the walk ends.
                    if (Sysctl.sysctl(mib, (uint) mib.Length, buf, ref lengthPtr, IntPtr.Zero, IntPtr.Zero) < 0)
                        throw new Exception("sysctl: unable to retrieve routing table");

                    Route.rt_msghdr rtm = new Route.rt_msghdr();
                    // Both offsets are computed from the managed struct sizes, so the struct
                    // definitions below must match the native layouts field for field.
                    int offsetToSockaddrInArp = Marshal.SizeOf(rtm);

                    Ethernet.sockaddr_inarp sin = new Ethernet.sockaddr_inarp();
                    int offsetToLinkLevel = offsetToSockaddrInArp + Marshal.SizeOf(sin);

                    long end = buf.ToInt64() + lengthPtr.ToInt64();

                    // Messages vary in length, so each step advances by the rtm_msglen that was
                    // just read rather than by a fixed size.
                    for (long pointer = buf.ToInt64(); pointer < end; pointer += rtm.rtm_msglen)
                    {
                        rtm = (Route.rt_msghdr) Marshal.PtrToStructure(new IntPtr(pointer),
                            typeof(Route.rt_msghdr));
                        sin =
                            (Ethernet.sockaddr_inarp) Marshal.PtrToStructure(
                                new IntPtr(pointer + offsetToSockaddrInArp), typeof(Ethernet.sockaddr_inarp));
                        NetLinkLevel.sockaddr_dl sdl =
                            (NetLinkLevel.sockaddr_dl) Marshal.PtrToStructure(
                                new IntPtr(pointer + offsetToLinkLevel),
                                typeof(NetLinkLevel.sockaddr_dl));

                        // sdl_alen is a byte, so this skips only entries whose link-level address
                        // length is 0.
                        if (sdl.sdl_alen <= 0)
                            continue;

                        byte[] physAddr = new byte[sdl.sdl_alen];
                        // Copies sdl_alen bytes taken from the start of sdl_data.
                        Array.Copy(sdl.sdl_data, 0, physAddr, 0, sdl.sdl_alen);
                        retVal.Add(new Entry(new IPAddress(sin.sin_addr), new PhysicalAddress(physAddr)));
                    }

                    return retVal;
                }
                finally
                {
                    // Frees the buffer on both the success path and the exception path.
                    Marshal.FreeHGlobal(buf);
                }
            }

            private static class Ethernet
            {
                public const int SIN_PROXY = 0x01;
                public const int SIN_ROUTER = 0x02;

                /// <summary>
                /// Without a StructLayout attribute, C# structs are laid out sequentially, which is
                /// what PtrToStructure relies on here.
                /// </summary>
                public struct sockaddr_inarp
                {
                    public byte sin_len;
                    public byte sin_family;
                    public ushort sin_port;
                    public uint sin_addr;
                    public uint sin_srcaddr;
                    public ushort sin_tos;
                    public ushort sin_other;
                }
            }

            private static class NetLinkLevel
            {
                public struct sockaddr_dl
                {
                    public byte sdl_len;
                    public byte sdl_family;
                    public ushort sdl_index;
                    public byte sdl_type;
                    public byte sdl_nlen;
                    public byte sdl_alen;
                    public byte sdl_slen;

                    /// <summary>
                    /// A fixed 12-byte array, so the managed size of sockaddr_dl stays constant for
                    /// the offset arithmetic.
                    /// </summary>
                    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
                    public byte[] sdl_data;
                }
            }

            // ReSharper disable once InconsistentNaming
            private static class Route
            {
                public const int RTF_LLINFO = 0x400;
                public const int RTA_NETMASK = 0x4;

                /// <summary>
                /// Embedded by value in rt_msghdr, so its size counts toward offsetToSockaddrInArp.
                /// </summary>
                public struct rt_metrics
                {
                    public uint rmx_locks;
                    public uint rmx_mtu;
                    public uint rmx_hopcount;
                    public int rmx_expire;
                    public uint rmx_recvpipe;
                    public uint rmx_sendpipe;
                    public uint rmx_ssthresh;
                    public uint rmx_rtt;
                    public uint rmx_rttvar;
                    public uint rmx_pksent;
                    public uint rmx_filler_0;
                    public uint rmx_filler_1;
                    public uint rmx_filler_2;
                    public uint rmx_filler_3;
                }

                public struct rt_msghdr
                {
                    /// <summary>
                    /// The full length of this message in bytes, used as the stride to reach the
                    /// next message.
                    /// </summary>
                    public ushort rtm_msglen;
                    public byte rtm_version;
                    public byte rtm_type;
                    public ushort rtm_index;
                    public int rtm_flags;
                    public int rtm_addrs;
                    public int rtm_pid;
                    public int rtm_seq;
                    public int rtm_errno;
                    public int rtm_use;
                    public uint rtm_inits;
                    public rt_metrics rtm_rmx;
                }
            }

            private static class Socket
            {
                public const int AF_ROUTE = 0x11;
                public const int PF_ROUTE = 0x11;
                public const int AF_INET = 0x2;
                public const int NET_RT_FLAGS = 2;
            }

            private static class Sysctl
            {
                public const int CLT_NET = 4;

                /// <summary>
                /// oldlenp is passed by ref as an IntPtr so it keeps the native pointer-sized
                /// length type.
                /// </summary>
                [DllImport("libc")]
                public static extern int sysctl(int[] name, uint namelen, IntPtr oldp, ref IntPtr oldlenp, IntPtr newp,
                    IntPtr newlen);
            }
        }

        internal static class ForLinux
        {
            /// <summary>
            /// Returns one Entry for each line that parses. Lines that fail to parse are dropped,
            /// so the result can be empty without any error.
            /// </summary>
            public static List<Entry> Get()
            {
                List<Entry> retVal = new List<Entry>();

                using (FileStream fs = new FileStream("/proc/net/arp", FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        // The first line is read and then overwritten by the loop, so the header
                        // row is never parsed.
                        string line = sr.ReadLine();

                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();

                            if (string.IsNullOrEmpty(line))
                                continue;

                            // Any exception from Parse, such as a line with fewer than four
                            // fields, is swallowed so one bad line does not abort the whole read.
                            try
                            {
                                retVal.Add(Parse(line));
                            }
                            catch
                            {
                            } //ignore entry in case it's wrongly formatted
                        }

                        return retVal;
                    }
                }
            }

            private static Entry Parse(string line)
            {
                // Runs of spaces collapse because empty entries are removed. Field 0 is taken as
                // the IP and field 3 as the hardware address, and both Parse calls throw on bad
                // text.
                string[] splittedLine = line.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                return new Entry(IPAddress.Parse(splittedLine[0]), PhysicalAddress.Parse(splittedLine[3]));
            }
        }
    }
}
