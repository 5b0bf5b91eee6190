using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using ZetaLongPaths;

namespace SyvoTra.TutkModule.TutkModule
{
    class Program
    {
        /// <summary>
        /// Signature the tunnel library calls back with; the pointer is whatever was handed to
        /// P2PTunnelAgent_GetStatus.
        /// </summary>
        public unsafe delegate void CallbackDelegate(int nErrorCode, int nSID, void* pArg);

        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnel_Version();
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe void P2PTunnelAgent_GetStatus(CallbackDelegate callbackfn, void* pArg);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void P2PTunnelAgent_StopPortMapping(uint nPortMappingIdx);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnelAgent_Disconnect(int nSessionID);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnelAgentInitialize(uint nMaxConnection);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnel_SetBufSize(int nSessionID, int nSize);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnelAgent_PortMapping(int nSessionID, uint nLocalPort, uint nRemotePort);
        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int P2PTunnel_LastIOTime(int nSessionID);

        [DllImport("P2PTunnelAPIs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public unsafe static extern int P2PTunnelAgent_Connect([MarshalAs(UnmanagedType.LPStr)] string cszUID, ref sAuthData auth, int nAuthDataLength,  int* pnErrFromDeviceCB);

        /// <summary>
        /// Pack = 1 with two fixed 64-character fields gives a 128-byte block, the length passed to
        /// P2PTunnelAgent_Connect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct sAuthData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szUsername;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szPassword;
        };

        static int nErrFromDevice = 0;
        static uint zendafen_portmap = 0;
        static uint file_cruiser_portmap = 0;


        /// <summary>
        /// Status callback from the tunnel library. Only code -30006 is acted on: both port
        /// mappings are stopped, the flag behind pArg is set to 1 and the session is closed.
        /// </summary>
        private static unsafe void cbP2P(int nErrorCode, int nSID, void *pArg)
        {
            if (nErrorCode == -30006)
            {
                P2PTunnelAgent_StopPortMapping(zendafen_portmap);
                P2PTunnelAgent_StopPortMapping(file_cruiser_portmap);
                Console.WriteLine("StopPortMapping OK");
                // pArg must point at an int that is still valid when this runs.
                int* pbByeBye = (int*)(pArg);
                *pbByeBye = 1;
                P2PTunnelAgent_Disconnect(nSID);
                Console.WriteLine("P2PTunnelAgent_Disconnect OK SID {0} nErrorCode {1}\n", nSID, nErrorCode);
            }
        }
        static int byebye = 0;
        static int sid = -1;
        static string uid = "YOUR_DEVICE_UID";
        /// <summary>
        /// Sets up the tunnel, connects to the device, maps two local ports and then polls forever;
        /// it returns only on failure, with -1.
        /// </summary>
        static unsafe int startP2P()
        {
            Console.WriteLine("CLR version from EXE: {0}", Environment.Version);
            string dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetEntryAssembly().Location);
            int version = P2PTunnel_Version();
            // The fixed block ends right after registration, so the address kept by the library is
            // not pinned afterwards.
            fixed (int* pByeBye = &byebye)
            {
                // The callback is registered before initialisation and connection, so it is in
                // place for any status raised during them.
                P2PTunnelAgent_GetStatus(cbP2P, pByeBye);
            }
            Console.WriteLine("P2P version : {0}", version);
            sAuthData auth;
            auth.szUsername = string.Copy("YOUR_USERNAME");
            auth.szPassword = string.Copy("YOUR_PASSWORD");
            byebye = 0;
            // One connection at most; a negative result stops everything and sets byebye to 1.
            int ret = P2PTunnelAgentInitialize(1);
            if (ret < 0)
            {
                Console.WriteLine("P2PTunnelAgentInitialize error {0}\n", ret);
                byebye = 1;
                return -1;
            }
            nErrFromDevice = 0;
            fixed (int* pErrFromDevice = &nErrFromDevice)
            {
                // 128 matches the size of sAuthData; on failure the device's reason is written
                // into nErrFromDevice.
                sid = P2PTunnelAgent_Connect(uid, ref auth, 128, pErrFromDevice);
            }
            if (sid < 0)
            {
                Console.WriteLine("P2PTunnelAgent_Connect failed {0}, device respond reject reason {1}\n", sid, nErrFromDevice);
                return -1;
            }
            // A negative result ends startP2P without any port mapping.
            ret = P2PTunnel_SetBufSize(sid, 512000);
            if (ret < 0)
            {
                Console.WriteLine("P2PTunnel_SetBufSize error SID {0}\n", sid);
                return -1;
            }
            // Local ports are consecutive: 20000 maps to remote 889 and 20001 to remote 443.
            uint dwLocalPort = 20000;
            ret = P2PTunnelAgent_PortMapping(sid, dwLocalPort, 889);
            // A failed mapping is only logged; its index stays at 0 and the next mapping is still
            // tried.
            if (ret < 0)
            {
                Console.WriteLine("P2PTunnelAgent_PortMapping error {0}!\n", ret);
            }
            else
                zendafen_portmap = (uint)ret;

            ret = P2PTunnelAgent_PortMapping(sid, dwLocalPort + 1, 443);
            if (ret < 0)
            {
                Console.WriteLine("P2PTunnelAgent_PortMapping error {0}!\n", ret);
            }
            else
            {
                file_cruiser_portmap = (uint)ret;
                Console.WriteLine("P2PTunnelAgent_PortMapping error {0}!\n", ret);
            }

            // Loop never exits; it logs the session's last I/O time every 3 seconds.
            for (; ; )
            {
                int iLastIOTime = P2PTunnel_LastIOTime(sid);
                Console.WriteLine("last login =  {0}\n", iLastIOTime);
                Thread.Sleep(3000);
            }
        }
    }
}
