using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CommonClass;
using TutkBridge;
using Xunit;

namespace SyvoTra.Tests
{
    public class LibStandInTests
    {
        // The native TUTK stand-in reads TUTK_STANDIN_PORT_<remote port> from the process's own
        // environment, which Environment.SetEnvironmentVariable does not change on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void StartP2PGivesLocalPortsOn127001ThatReachTheBox()
        {
            var box = new TcpListener(IPAddress.Loopback, 0); // stands for the box's API port 889
            box.Start();
            setenv("TUTK_STANDIN_PORT_889", ((IPEndPoint)box.LocalEndpoint).Port.ToString(), 1);
            var fc = new FCInfo { uuid = "STANDINUID0000000001" };
            fc.tutk.username = "owner";
            fc.tutk.password = "pw";
            try
            {
                FCInfo result = tutkBridge.startP2P(fc);

                Assert.Same(fc, result);
                Assert.Equal(("127.0.0.1", "127.0.0.1"), (fc.hostname, fc.tutk.ip));
                Assert.Equal(TutkMode.TCS_TUTKMODE_LAN, fc.tutk.mode);
                Assert.InRange(fc.zendafenPort, 50000, 59980);
                Assert.Equal((fc.zendafenPort, fc.zendafenPort + 1, fc.zendafenPort + 2, fc.zendafenPort + 3),
                    (fc.tutk.augustPort, fc.webport, fc.httpPort, fc.webdavPort));
                Assert.False(fc.accessible);

                var accepted = box.AcceptTcpClientAsync();
                using (var client = new TcpClient("127.0.0.1", fc.zendafenPort))
                {
                    client.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    Assert.True(accepted.Wait(5000), "the tunnel did not reach the box");
                    using (TcpClient atBox = accepted.Result)
                    {
                        atBox.ReceiveTimeout = 5000;
                        var got = new byte[3];
                        int n = 0;
                        while (n < 3)
                        {
                            n += atBox.GetStream().Read(got, n, 3 - n);
                        }
                        Assert.Equal(new byte[] { 1, 2, 3 }, got);
                    }
                }
            }
            finally
            {
                tutkBridge.stopP2P();
                box.Stop();
            }
        }
    }
}
