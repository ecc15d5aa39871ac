/*
 * Declares the Native Wifi calls and native structure layouts needed to read the current
 * connection of a wireless interface. The calls go in a fixed order. WlanOpenHandle gives a client
 * handle. WlanQueryInterface with the current-connection opcode fills a buffer for one interface
 * GUID, which maps onto WLAN_CONNECTION_ATTRIBUTES, and DOT11_SSID.ToString gives the SSID.
 * WlanFreeMemory then releases the buffer and WlanCloseHandle the handle. Every struct is
 * sequential, so its fields must stay in the native order for the mapping to land on the right
 * offsets.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BeltaLio
{
    /// <summary>
    /// Native Wifi (wlanapi.dll) declarations used to read the SSID of a connected Wi-Fi interface,
    /// with the native layouts of the structures read from its buffers.
    /// </summary>
    public static class NativeWifi
    {
        private const int WLAN_MAX_NAME_LENGTH = 256;
        private const int DOT11_SSID_MAX_LENGTH = 32;

        public enum WLAN_INTF_OPCODE : uint
        {
            wlan_intf_opcode_current_connection = 7
        }

        public enum WLAN_INTERFACE_STATE : uint
        {
            wlan_interface_state_connected = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOT11_SSID
        {
            public uint uSSIDLength;
            /// <summary>
            /// ByValArray keeps all 32 bytes inline as in the native struct, so the array always
            /// has 32 entries, even for a shorter SSID.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]
            public byte[] ucSSID;

            /// <summary>
            /// The SSID text, from its first uSSIDLength bytes.
            /// </summary>
            public override string ToString()
            {
                // Only the first uSSIDLength bytes hold the name, so the length must be at most 32
                // or GetString throws; a length of 4 over the bytes of "home" followed by zeros
                // gives "home".
                return Encoding.UTF8.GetString(ucSSID, 0, (int)uSSIDLength);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_ASSOCIATION_ATTRIBUTES
        {
            public DOT11_SSID dot11Ssid;
            public uint dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public uint dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// UnmanagedType.Bool maps each flag to a 4-byte Win32 BOOL, which keeps the two uint
            /// fields after them at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSecurityEnabled;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bOneXEnabled;
            public uint dot11AuthAlgorithm;
            public uint dot11CipherAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_CONNECTION_ATTRIBUTES
        {
            public WLAN_INTERFACE_STATE isState;
            public uint wlanConnectionMode;
            /// <summary>
            /// With CharSet.Unicode, ByValTStr stores the profile name inline as 256 UTF-16
            /// characters (512 bytes), which puts wlanAssociationAttributes at its native offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
            public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
        }

        /// <summary>
        /// The handle returned here must later be passed to WlanCloseHandle.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        /// <summary>
        /// Returns a Win32 error code, 0 on success; on success ppData points to a buffer owned by
        /// wlanapi that must be released with WlanFreeMemory. LPStruct passes the Guid by pointer,
        /// as the native call expects.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanQueryInterface(IntPtr hClientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid pInterfaceGuid, WLAN_INTF_OPCODE OpCode, IntPtr pReserved, out uint pdwDataSize, ref IntPtr ppData, IntPtr pWlanOpcodeValueType);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);
    }
}
