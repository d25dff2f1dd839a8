using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace proskeSetup
{
    class PortCollector
    {
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        public static extern int GetTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// The index matches the MIB_TCP_STATE_* values, so StateStrings[2] is "LISTEN". Slot 0 is
        /// blank because state numbering starts at 1.
        /// </summary>
        public static string[] StateStrings = new string[] {
        "", 
        "CLOSED",
        "LISTEN",
        "SYN_SENT",
        "SYN_RCVD",
        "ESTABLISHED",
        "FIN_WAIT1",
        "FIN_WAIT2",
        "CLOSE_WAIT",
        "CLOSING",
        "LAST_ACK",
        "TIME_WAIT",
        "DELETE_TCB"};

        public enum TargetType
        {
            Any,
            Localhost,
            All
        }

        public struct TcpRow
        {
            public int LocalAddr;
            public int LocalPort;
            public int RemoteAddr;
            public int RemotePort;
            public int State;
        }

        /// <summary>
        /// The field order follows the native MIB_TCPROW layout, with state first, so
        /// PtrToStructure reads five consecutive ints correctly. TcpRow keeps the same values in a
        /// different order.
        /// </summary>
        public struct MIB_TCPROW
        {
            public int dwState;
            public int dwLocalAddr;
            public int dwLocalPort;
            public int dwRemoteAddr;
            public int dwRemotePort;
        }


        public const short NO_ERROR = 0;
        public const short ERROR_NOT_SUPPORTED = 50;
        public const short ERROR_INVALID_PARAMETER = 87;
        public const short ERROR_INSUFFICIENT_BUFFER = 122;
        public const short MIB_TCP_STATE_CLOSED = 1;
        public const short MIB_TCP_STATE_LISTEN = 2;
        public const short MIB_TCP_STATE_SYN_SENT = 3;
        public const short MIB_TCP_STATE_SYN_RCVD = 4;
        public const short MIB_TCP_STATE_ESTAB = 5;
        public const short MIB_TCP_STATE_FIN_WAIT1 = 6;
        public const short MIB_TCP_STATE_FIN_WAIT2 = 7;
        public const short MIB_TCP_STATE_CLOSE_WAIT = 8;
        public const short MIB_TCP_STATE_CLOSING = 9;
        public const short MIB_TCP_STATE_LAST_ACK = 10;
        public const short MIB_TCP_STATE_TIME_WAIT = 11;
        public const short MIB_TCP_STATE_DELETE_TCB = 12;

        ArrayList tcpList = new ArrayList();
        /// <summary>
        /// The AnyIP and Localhost lists are added to without a duplicate check. Only
        /// portListForAll is kept distinct.
        /// </summary>
        ArrayList portListForAnyIP = new ArrayList();
        ArrayList portListForLocalhost = new ArrayList();
        ArrayList portListForAll = new ArrayList();

        // Constructor
        public PortCollector()
        {
            tcpList = GetTcpTableView();
            for (int i = 0; i < tcpList.Count; i++)
            {
                TcpRow row = (TcpRow)tcpList[i];
                // GetIpAddress builds a dotted string, so the wildcard and loopback binds are told
                // apart by text comparison.
                if (GetIpAddress(row.LocalAddr).Equals("0.0.0.0"))
                {
                    this.portListForAnyIP.Add(GetPortNumber(row.LocalPort));
                }
                else if (GetIpAddress(row.LocalAddr).Equals("127.0.0.1"))
                {
                    this.portListForLocalhost.Add(GetPortNumber(row.LocalPort));
                }

                if (!this.portListForAll.Contains(GetPortNumber(row.LocalPort)))
                {
                    this.portListForAll.Add(GetPortNumber(row.LocalPort));
                }
            }
        }

        public bool ContainsPort(int port, TargetType type)
        {
            bool contains = false;

            switch (type)
            {
                case TargetType.Any:
                    // ArrayList.Contains compares boxed ints with Equals, so an int argument
                    // matches the stored ints by value.
                    contains = this.portListForAnyIP.Contains(port);
                    break;
                case TargetType.Localhost:
                    contains = this.portListForLocalhost.Contains(port);
                    break;
                case TargetType.All:
                    contains = this.portListForAll.Contains(port);
                    break;
            }

            return contains;
        }

        // TCP port information collectors
        public static ArrayList GetTcpTableView()
        {
            int AllocSize = 0;
            IntPtr pTcpTable = System.IntPtr.Zero;
            // With a zero pointer and size 0, the call only writes the required byte count into
            // AllocSize. Its return value is overwritten before it is checked.
            int RetVal = GetTcpTable(pTcpTable, ref AllocSize, false);

            // Allocate memory from the unmanaged memory of the process by using the
            // specified number of bytes for the pTcpTable
            pTcpTable = Marshal.AllocHGlobal(AllocSize);

            try
            {
                RetVal = GetTcpTable(pTcpTable, ref AllocSize, true);
                // Connections opened since the size query make the table larger; GetTcpTable
                // then writes the new size into AllocSize.
                while (RetVal == ERROR_INSUFFICIENT_BUFFER)
                {
                    pTcpTable = Marshal.ReAllocHGlobal(pTcpTable, new IntPtr(AllocSize));
                    RetVal = GetTcpTable(pTcpTable, ref AllocSize, true);
                }

                if (RetVal == NO_ERROR)
                {
                    int NumEntries;
                    ArrayList TcpRowList = new ArrayList();

                    // The table begins with a 4-byte entry count, followed by the rows.
                    NumEntries = Marshal.ReadInt32(pTcpTable);
                    for (int i = 0; i <= (NumEntries - 1); i++)
                    {
                        // Rows start 4 bytes in, after the entry count, and are 20 bytes each
                        // (five ints), so row 2 sits at offset 4 + 2 * 20 = 44. ToInt64 keeps the
                        // whole pointer on a 64-bit process.
                        IntPtr pTCPRow = new IntPtr(pTcpTable.ToInt64() + 4 + i * Marshal.SizeOf(typeof(MIB_TCPROW)));
                        MIB_TCPROW nativeRow = new MIB_TCPROW();

                        nativeRow = (MIB_TCPROW)(Marshal.PtrToStructure(pTCPRow, typeof(MIB_TCPROW)));

                        TcpRow row = new TcpRow();
                        row.LocalAddr = nativeRow.dwLocalAddr;
                        row.LocalPort = nativeRow.dwLocalPort;
                        row.RemoteAddr = nativeRow.dwRemoteAddr;
                        row.RemotePort = nativeRow.dwRemotePort;
                        row.State = nativeRow.dwState;

                        // Listening sockets have no remote address, so their remote port is forced
                        // to 0.
                        if (row.RemoteAddr == 0)
                        {
                            row.RemotePort = 0;
                        }

                        TcpRowList.Add(row);
                    }
                    return TcpRowList;
                }
                else
                {
                    // Any result other than NO_ERROR yields null. The finally block still frees
                    // the buffer.
                    return null;

                }
            }
            finally
            {
                // ReAllocHGlobal may move the block, and pTcpTable is updated each time. This
                // frees the current block on every path.
                Marshal.FreeHGlobal(pTcpTable);
            }
        }

        private static string GetIpAddress(int Address)
        {
            byte[] addressBytes = System.BitConverter.GetBytes(Address);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(addressBytes[0].ToString());
            sb.Append(".");
            sb.Append(addressBytes[1].ToString());
            sb.Append(".");
            sb.Append(addressBytes[2].ToString());
            sb.Append(".");
            sb.Append(addressBytes[3].ToString());

            return sb.ToString();
        }

        private static int GetPortNumber(int Port)
        {
            // Swaps the two low bytes. Port 8080 (0x1F90) arrives as 0x901F = 36895. MSB = 36895 /
            // 256 = 144 and LSB = 31, so the result is 31 * 256 + 144 = 8080.
            int MSB;
            int LSB;
            // Set Port according to Network Byte Order
            MSB = (Port / 256);
            LSB = Port % 256;
            return (LSB) * 256 + MSB;
        }
    }
}
