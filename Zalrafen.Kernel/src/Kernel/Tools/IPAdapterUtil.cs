using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
namespace Zalrafen.Kernel.Tools
{
    /// <summary>
    /// Network adapter helpers.
    /// </summary>
    public sealed class IPAdapterUtil
    {
        /// <summary>
        ///      Maximum length of the AdapterName field
        /// </summary>
        private const Int32 MAX_ADAPTER_NAME_LENGTH = 256;

        /// <summary>
        /// Maximum length of the AdapterDescription field
        /// </summary>
        private const Int32 MAX_ADAPTER_DESCRIPTION_LENGTH = 128;

        /// <summary>
        /// Maximum length of the Address field
        /// </summary>
        private const Int32 MAX_ADAPTER_ADDRESS_LENGTH = 8;

        /// <summary>
        /// Error code returned by GetAdaptersInfo
        /// </summary>
        private const Int32 ERROR_BUFFER_OVERFLOW = 111;


        // Adapter types
        private const Int32 MIB_IF_TYPE_OTHER = 1;
        private const Int32 MIB_IF_TYPE_ETHERNET = 6;
        private const Int32 MIB_IF_TYPE_TOKENRING = 9;
        private const Int32 MIB_IF_TYPE_FDDI = 15;
        private const Int32 MIB_IF_TYPE_PPP = 23;
        private const Int32 MIB_IF_TYPE_LOOPBACK = 24;
        private const Int32 MIB_IF_TYPE_SLIP = 28;

        /// <summary>
        /// The buffer length is declared 64-bit. The native function takes a 32-bit ULONG pointer,
        /// so only the low 32 bits are exchanged.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 GetAdaptersInfo(IntPtr pAdapterInfo, ref Int64 pBufOutLen);
        

        /// <summary>
        /// Provides the adapter information
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IP_ADAPTER_INFO
        {
            /// <summary>
            /// Pointer to the next IP_ADAPTER_INFO address or NULL if it is the last.
            /// </summary>
            public IntPtr Next;

            /// <summary>
            /// Combination index of the adapter
            /// </summary>
            public Int32 ComboIndex;

            /// <summary>
            /// Character string name of the adapter
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
            public String AdapterName;

            /// <summary>
            /// Character string description of the adapter
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
            public String AdapterDescription;

            /// <summary>
            /// Length of the adapter hardware address
            /// </summary>
            public UInt32 AddressLength;

            /// <summary>
            /// Array of bytes representing the hardware address
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
            public Byte[] Address;

            /// <summary>
            /// Index of the adapter
            /// </summary>
            public Int32 Index;

            /// <summary>
            /// Type of the adapter. See the type definitions
            /// </summary>
            public UInt32 Type;

            /// <summary>
            /// Value representing whether DHCP is enabled for this adapter
            /// </summary>
            public UInt32 DhcpEnabled;

            /// <summary>
            /// Address of the adapter's IP address list
            /// </summary>
            public IntPtr CurrentIpAddress;

            /// <summary>
            /// IP address list for the adapter
            /// </summary>
            public IP_ADDR_STRING IpAddressList;

            /// <summary>
            /// IP address list for the adapter
            /// </summary>
            public IP_ADDR_STRING GatewayList;

            /// <summary>
            /// IP address list contains the address for the adapter's DHCP server
            /// </summary>
            public IP_ADDR_STRING DhcpServer;

            /// <summary>
            /// Value representing whether the adapter has WINS
            /// </summary>
            public Boolean HaveWins;

            /// <summary>
            /// IP address list contains the address for the adapter's primary WINS server
            /// </summary>
            public IP_ADDR_STRING PrimaryWinsServer;

            /// <summary>
            /// IP address list contains the address for the adapter's secondary WINS server
            /// </summary>
            public IP_ADDR_STRING SecondaryWinsServer;

            /// <summary>
            /// Seconds since last renewed the IP address lease
            /// </summary>
            public Int32 LeaseObtained;

            /// <summary>
            /// Seconds until the IP address lease expires
            /// </summary>
            public Int32 LeaseExpires;
        }

        /// <summary>
        /// Network address
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IP_ADDRESS_STRING
        {
            /// <summary>
            /// IP Address
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String Address;
        }

        /// <summary>
        /// Network Address - another form
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IP_ADDR_STRING
        {
            /// <summary>
            /// Pointer to the next address
            /// </summary>
            public IntPtr Next;

            /// <summary>
            /// IP Address
            /// </summary>
            public IP_ADDRESS_STRING IpAddress;

            /// <summary>
            /// IP mask
            /// </summary>
            public IP_ADDRESS_STRING IpMask;

            /// <summary>
            /// Context
            /// </summary>
            public Int32 Context;
        }

        private IPAdapterUtil()
        {
        }

        /// <summary>
        /// 获取所有的IPAddress
        /// </summary>
        public static IPAddress[] GetAllIPAddresses()
        {
            List<IPAddress> result = new List<IPAddress>();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            // Skip receive-only, loopback and inactive interfaces
            foreach (NetworkInterface interface1 in nics)
            {
                if (interface1.IsReceiveOnly ||
                    interface1.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    interface1.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                IPInterfaceProperties adapterProperties = interface1.GetIPProperties();
                foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                {
                    result.Add(ip.Address);
                }
            }

            return result.ToArray();
        }
    }
}
