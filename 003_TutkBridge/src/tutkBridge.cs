/*
 * Opens a tunnel to a device through the native P2PTunnelAPIs and IOTCAPIs libraries and maps four
 * remote service ports onto local ports. startP2P registers a status callback, initializes the
 * agent, connects by the device uuid, maps the ports and fills the given FCInfo with the local
 * ports, loopback host and connection mode. The session id and the four mapping indices are static
 * fields, so one tunnel is tracked at a time and stopP2P tears down whatever startP2P stored
 * there. cbP2P is called by the native library and, on a disconnect error, stops the mappings,
 * sets byebye through its pointer argument and disconnects the session.
 */
using CommonClass;
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TutkBridge
{
    public class tutkBridge
    {
        public static class Constants
        {
            /// <summary>
            /// Error code that cbP2P treats as a dropped tunnel, triggering its teardown.
            /// </summary>
            public const Int32 TUNNEL_ER_DISCONNECTED = -30006;
            /// <summary>
            /// Device-side ports that startP2P maps, in this order, onto four consecutive local
            /// ports.
            /// </summary>
            public const UInt32 ZENDAFEN_PORT = 889;
            public const UInt32 FILE_CRUISER_PORT = 443;
            public const UInt32 HTTP_PORT = 80;
            public const UInt32 WEBDAV_PORT = 8080;
        }

        /// <summary>
        /// Pack = 1 with two 64-character fields gives 128 bytes, the length startP2P passes to
        /// P2PTunnelAgent_Connect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct sAuthData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szUsername; //sizeof(szUsername) = (64)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szPassword; //sizeof(szPassword) = (64)
        }

        /// <summary>
        /// Passed by ref to IOTC_Session_Check, so the layout must match the native struct byte for
        /// byte: 1 + 1 + 21 + 17 + 2 + 50 = 92 bytes with no padding under Pack = 1. Only bMode and
        /// szRemoteIP are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct st_SInfo
        {
            public Byte bMode;                // 0 -> P2P, 1 -> RLY, 2 -> LAN
            private Byte x1;                   // align with 4-bytes
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public String szUID;             // sizeof(szUID) == (20+1)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public String szRemoteIP;        // sizeof(szRemoteIP) == 17
            private UInt16 RemotePort;        //  tunnel initiator/sender's port
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            private String x2;
        }

        // added for timeout terminate
        public unsafe delegate void CallbackDelegate(Int32 nErrorCode, Int32 nSID, void* pArg);        // callback function delegate

        /// <summary>
        /// Mapping indices returned by P2PTunnelAgent_PortMapping; stopP2P and cbP2P hand them back
        /// to P2PTunnelAgent_StopPortMapping.
        /// </summary>
        public static uint zendafen_portmap = 0;
        public static uint file_cruiser_portmap = 0;
        public static uint http_portmap = 0;
        public static uint webdav_portmap = 0;
        /// <summary>
        /// Set to 0 just before initialization and to 1 by stopP2P, by a failed initialization, and
        /// by cbP2P writing through the pointer registered in startP2P.
        /// </summary>
        private static Int32 byebye = 0; // added for timeout terminate
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable by the garbage collector while
        /// the native library still calls it.
        /// </summary>
        private static CallbackDelegate statusCallback;

        [DllImportAttribute("kernel32.dll", SetLastError = true)]
        public static extern bool SetDllDirectory(String lpPathName);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnel_Version();
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern unsafe void P2PTunnelAgent_GetStatus(CallbackDelegate fn, void* pArg);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void P2PTunnelAgent_StopPortMapping(UInt32 nPortMappingIdx);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnelAgent_Disconnect(Int32 nSessionID);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnelAgentInitialize(UInt32 nMaxConnection);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnel_SetBufSize(Int32 nSessionID, Int32 nSize);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnelAgent_PortMapping(Int32 nSessionID, UInt32 nLocalPort, UInt32 nRemotePort);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 P2PTunnel_LastIOTime(int nSessionID);
        [DllImport("P2PTunnelAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern unsafe Int32 P2PTunnelAgent_Connect([MarshalAs(UnmanagedType.LPStr)] String cszUID, ref sAuthData auth, Int32 nAuthDataLength, Int32* pnErrFromDeviceCB);

        [DllImport("IOTCAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void IOTC_Setup_LANConnection_Timeout(UInt32 nTimeout);
        [DllImport("IOTCAPIs.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 IOTC_Session_Check(Int32 nIOTCSessionID, ref st_SInfo psSessionInfo);

        /// <summary>
        /// Starts at -1 so stopP2P skips the disconnect when no connect has succeeded; a failed
        /// connect also leaves it negative.
        /// </summary>
        static Int32 sid = -1;
        /// <summary>
        /// Receives the device's reject reason from P2PTunnelAgent_Connect, logged when the connect
        /// fails.
        /// </summary>
        static Int32 nErrFromDevice;


        /// <summary>
        /// Runs before any member of the class is first used, so the native DLL directory is set
        /// before the first P2P call loads a library. IntPtr.Size is 8 in a 64-bit process, so the
        /// x64 subfolder under the assembly's directory is chosen; otherwise x86.
        /// </summary>
        static tutkBridge()
        {
            string fullName = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            string dir = System.IO.Path.GetDirectoryName(fullName);
            Console.WriteLine("PATH : {0}", dir);
            string platform = (IntPtr.Size == 8 ? @"\x64\" : @"\x86\");
            SetDllDirectory(dir + platform);
        }

        private unsafe static void cbP2P(int nErrorCode, int nSID, void* pArg)
        {
            // if this callback function dose not detect any error event, it will update
            // the overview status of all P2P tunnel connections, according to the argument
            // setting that we give, in this case, it is "user-defined pointer". NOTE : it
            // will again callback this function very next second, and the nErrorCode is
            // generally 0. DO NOT casecade a lengthy process here. it will prevent callback
            // function from updating P2P connection status on the very next second. 
            if (nErrorCode == Constants.TUNNEL_ER_DISCONNECTED)
            {
                // The four indices are passed as they are, including 0 for a port that was never
                // mapped.
                P2PTunnelAgent_StopPortMapping(zendafen_portmap);
                P2PTunnelAgent_StopPortMapping(file_cruiser_portmap);
                P2PTunnelAgent_StopPortMapping(http_portmap);
                P2PTunnelAgent_StopPortMapping(webdav_portmap);
                
                Console.WriteLine("StopPortMapping OK");

                // added for timeout terminating.
                int* pB = (int*)pArg;
                *pB = 1;

                // nSID comes from the callback, so the session reported as disconnected is the one
                // closed.
                P2PTunnelAgent_Disconnect(nSID);
                Console.WriteLine("P2PTunnelAgent_Disconnect OK SID {0} nErrorCode {1}\n", nSID, nErrorCode);
            }
        }


        /// <summary>
        /// byebye is set first so the status side treats the tunnel as ended. Mapping indices of 0
        /// and a negative sid are skipped, because those values mean nothing was opened; startP2P
        /// takes a sid of 0 as a session.
        /// Stopped indices are set to 0, so each tells whether the next start mapped its port.
        /// </summary>
        public static void stopP2P()
        {
            byebye = 1;

            if (zendafen_portmap > 0) P2PTunnelAgent_StopPortMapping(zendafen_portmap);
            if (file_cruiser_portmap > 0) P2PTunnelAgent_StopPortMapping(file_cruiser_portmap);
            if (http_portmap > 0) P2PTunnelAgent_StopPortMapping(http_portmap);
            if (webdav_portmap > 0) P2PTunnelAgent_StopPortMapping(webdav_portmap);
            zendafen_portmap = file_cruiser_portmap = http_portmap = webdav_portmap = 0;

            if (sid >= 0) P2PTunnelAgent_Disconnect(sid);
        }

        /// <summary>
        /// Returns null for null input; otherwise returns the same FCInfo object, so every field
        /// set here also changes the caller's instance. Early failures return it with no ports
        /// filled.
        /// </summary>
        public static unsafe FCInfo startP2P(FCInfo fcInfo)
        {
            if (fcInfo == null) return null;

            FCInfo retFCInfo = fcInfo;

            Int32 nRet = 0;
            Int32 nVersion = 0;

            nVersion = P2PTunnel_Version();
            Console.WriteLine("P2P version : {0}", nVersion);

            // added, because tcs skip broadcast and directory use ip to connect using P2P
            // in this case, using default timeout will slow down the connection. try 2 sec
            IOTC_Setup_LANConnection_Timeout(2000);

            // added, for timeout termination
            fixed (Int32* pB = &byebye)
            {
                // Registered before initialization, with byebye's address as the user argument
                // that cbP2P later writes to.
                statusCallback = new CallbackDelegate(cbP2P);
                P2PTunnelAgent_GetStatus(statusCallback, pB);
            }

            sAuthData authData = new sAuthData();

            authData.szUsername = fcInfo.tutk.username;
            authData.szPassword = fcInfo.tutk.password;

            byebye = 0;
            // A maximum of 1 connection matches the single sid and set of mapping fields kept by
            // the class.
            nRet = P2PTunnelAgentInitialize(1);
            if (nRet < 0)
            {
                Console.WriteLine("P2PTunnelAgentInitialize error {0}", nRet);
                // Marks the tunnel as ended so the status side does not treat a failed start as
                // running.
                byebye = 1;
                return retFCInfo;
            }

            nErrFromDevice = 0;
            fixed (Int32* pnErrFromDevice = &nErrFromDevice)
                sid = P2PTunnelAgent_Connect(fcInfo.uuid, ref authData, 128, pnErrFromDevice);
            if (sid < 0)
            {
                Console.WriteLine("P2PTunnelAgent_Connect failed {0}, device respond reject reason {1}", sid, nErrFromDevice);
                return retFCInfo;
            }

            // Buffer size is set per session, so it must follow a successful connect.
            nRet = P2PTunnel_SetBufSize(sid, 512000);
            if (nRet < 0)
            {
                Console.WriteLine("P2PTunnel_SetBufSize error SID {0}", sid);
                return retFCInfo;
            }
            Random r = new Random(Guid.NewGuid().GetHashCode());

            // Next(0, 999) yields 0 to 998, so the base is 50000 to 59980 in steps of 10; a draw
            // of 123 gives 51230, and the later services get 51231, 51232 and 51233.
            UInt32 port = (UInt32)(r.Next(0, 999) * 10 + 50000);
            nRet = P2PTunnelAgent_PortMapping(sid, port, Constants.ZENDAFEN_PORT);
            if (nRet < 0)
            {
                // On failure the field and FCInfo ports are not set, but port is still incremented
                // below so every service keeps its fixed offset from the base.
                Console.WriteLine("P2PTunnelAgent_PortMapping ZENDAFEN_PORT error {0}", nRet);
            }
            else
            {
                // A non-negative return is the mapping index, stored for later stopping.
                zendafen_portmap = (UInt32)nRet;
                Console.WriteLine("P2PTunnelAgent_PortMapping ZENDAFEN_PORT {0} success , index = {1}", port, nRet);
                retFCInfo.zendafenPort = (int)port;
                retFCInfo.tutk.augustPort = (int)port;
            }

            port++;
            nRet = P2PTunnelAgent_PortMapping(sid, port, Constants.FILE_CRUISER_PORT);
            if (nRet < 0)
            {
                Console.WriteLine("P2PTunnelAgent_PortMapping FILE_CRUISER_PORT error {0}", nRet);
            }
            else
            {
                file_cruiser_portmap = (UInt32)nRet;
                Console.WriteLine("P2PTunnelAgent_PortMapping FILE_CRUISER_PORT {0} success , index = {1}", port, nRet);
                retFCInfo.webport = (int)port;
                retFCInfo.tutk.webPort = (int)port;
            }

            port++;
            nRet = P2PTunnelAgent_PortMapping(sid, port, Constants.HTTP_PORT);
            if (nRet < 0)
            {
                Console.WriteLine("P2PTunnelAgent_PortMapping HTTP Streamming error {0}", nRet);
            }
            else
            {
                http_portmap = (UInt32)nRet;
                Console.WriteLine("P2PTunnelAgent_PortMapping HTTP Streamming {0} success , index = {1}", port, nRet);
                retFCInfo.httpPort = (int)port;
                retFCInfo.tutk.httpPort = (int)port;
            }

            port++;
            nRet = P2PTunnelAgent_PortMapping(sid, port, Constants.WEBDAV_PORT);
            if (nRet < 0)
            {
                Console.WriteLine("P2PTunnelAgent_PortMapping WEBDAV error {0}", nRet);
            }
            else
            {
                webdav_portmap = (UInt32)nRet;
                Console.WriteLine("P2PTunnelAgent_PortMapping WEBDAV {0} success , index = {1}", port, nRet);
                retFCInfo.webdavPort = (int)port;
                retFCInfo.tutk.webdavPort = (int)port;
            }

            // Mapped ports listen locally, so clients reach the device services through loopback.
            retFCInfo.hostname = "127.0.0.1";
            retFCInfo.tutk.ip = "127.0.0.1";
            retFCInfo.accessible = false;

            st_SInfo sInfo = new st_SInfo();
            // Only sInfo.bMode and szRemoteIP decide the outcome; nRet from this call is not
            // checked.
            nRet = IOTC_Session_Check(sid, ref sInfo);
            switch (sInfo.bMode)
            {
                // bMode 0, 1 and 2 select P2P, relay and LAN, as noted on the struct field; each
                // copies the remote IP into relay_ip.
                case 0:
                    Console.WriteLine("P2p mode");
                    retFCInfo.tutk.mode = TutkMode.TCS_TUTKMODE_P2P;
                    retFCInfo.relay_ip = sInfo.szRemoteIP;
                    break;

                case 1:
                    Console.WriteLine("Relay mode");
                    retFCInfo.tutk.mode = TutkMode.TCS_TUTKMODE_RELAY;
                    retFCInfo.relay_ip = sInfo.szRemoteIP;
                    break;

                case 2:
                    Console.WriteLine("Lan mode");
                    retFCInfo.tutk.mode = TutkMode.TCS_TUTKMODE_LAN;
                    retFCInfo.relay_ip = sInfo.szRemoteIP;
                    break;

                default:
                    Console.WriteLine("not match");
                    retFCInfo.hostname = @"0.0.0.0";
                    retFCInfo.tutk.ip = @"0.0.0.0";
                    break;
            }

            return retFCInfo;
        }
    }
}
