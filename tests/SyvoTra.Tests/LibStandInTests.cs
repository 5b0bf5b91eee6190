using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommonClass;
using SyvoTra.Module.ExifMgr;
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

        /// <summary>
        /// A JPEG of markers only, with an EXIF APP1 segment whose IFD0 holds the orientation tag
        /// (0x0112, SHORT), or without the segment for orientation 0.
        /// </summary>
        private static string WriteJpeg(ushort orientation)
        {
            byte[] tiff = { (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0,
                (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
            var jpeg = new MemoryStream();
            jpeg.Write(new byte[] { 0xFF, 0xD8 });
            if (orientation != 0)
            {
                jpeg.Write(new byte[] { 0xFF, 0xE1, 0, (byte)(2 + 6 + tiff.Length), (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 });
                jpeg.Write(tiff);
            }
            jpeg.Write(new byte[] { 0xFF, 0xD9 });
            string path = Path.Combine(Path.GetTempPath(), "exif-" + Path.GetRandomFileName() + ".jpg");
            File.WriteAllBytes(path, jpeg.ToArray());
            return path;
        }

        [Theory]
        [InlineData(6, "270")]
        [InlineData(3, "180")]
        [InlineData(8, "90")]
        [InlineData(0, "0")]
        public void ExifMgrTurnsThePhotosOrientationTagIntoARotation(ushort orientation, string rotation)
        {
            string path = WriteJpeg(orientation);
            try
            {
                Assert.Equal(rotation, ExifMgr.GetImageExifRotate(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task StartP2PGivesLocalPortsOn127001ThatReachTheBox()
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
                    Assert.Same(accepted, await Task.WhenAny(accepted, Task.Delay(5000))); // else the tunnel did not reach the box
                    using (TcpClient atBox = await accepted)
                    {
                        atBox.ReceiveTimeout = 5000;
                        var got = new byte[3];
                        int n = 0, r;
                        while (n < 3 && (r = atBox.GetStream().Read(got, n, 3 - n)) > 0)
                        {
                            n += r;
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
