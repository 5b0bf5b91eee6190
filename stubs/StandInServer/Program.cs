// Command line of the stand-in box + account cloud server (see Server.cs and the README section "Stand-in server").
namespace StandInServer
{
    public static class Program
    {
        const string Usage = @"usage: dotnet run --project stubs/StandInServer -- --root <folder> [options]
  --root <folder>          the box's files (device path /home_owner/a.txt is <folder>/home_owner/a.txt)
  --box-port <n>           box API, HTTPS (default 0 = any free port)
  --web-port <n>           box FileCruiser port, HTTPS (default 0)
  --http-port <n>          box plain HTTP port for streams and recordings (default 0)
  --cloud-port <n>         account cloud, HTTPS (default 0)
  --cert <pfx> [--cert-password <p>]   certificate to serve (default: a self-signed one for 127.0.0.1)
  --cert-out <file>        write the certificate as PEM (default <root>/.standin/cert.pem)
  --account <email:pwd>    make an account at start (repeatable; the first owns the box, later ones are members)
  --model <1|2>            FCInfo.modelID the box reports (default 2)
  --ezlink-key <hex>       key for invitation links (/elink/v2/USER)
  --usb <folder>           folder that stands in for the USB stick (default <root>/.standin/usb)
  --new-firmware <ver>     offer this firmware to CHKNEW/UPGRADE (default: up to date)
  --quiet                  no request log (the mailed codes are still printed)";

        public static int Main(string[] args)
        {
            var o = new ServerOptions();
            bool quiet = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--root": o.Root = v; i++; break;
                    case "--box-port": o.BoxPort = int.Parse(v); i++; break;
                    case "--web-port": o.WebPort = int.Parse(v); i++; break;
                    case "--http-port": o.HttpPort = int.Parse(v); i++; break;
                    case "--cloud-port": o.CloudPort = int.Parse(v); i++; break;
                    case "--cert": o.CertPath = v; i++; break;
                    case "--cert-password": o.CertPassword = v; i++; break;
                    case "--cert-out": o.CertOut = v; i++; break;
                    case "--account":
                        int c = v.IndexOf(':');
                        o.Accounts.Add(new KeyValuePair<string, string>(v.Substring(0, c), v.Substring(c + 1)));
                        i++;
                        break;
                    case "--model": o.ModelId = int.Parse(v); i++; break;
                    case "--ezlink-key": o.EzlinkKeyHex = v; i++; break;
                    case "--usb": o.UsbFolder = v; i++; break;
                    case "--new-firmware": o.NewFirmware = v; i++; break;
                    case "--quiet": quiet = true; break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            if (string.IsNullOrEmpty(o.Root))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (string.IsNullOrEmpty(o.CertOut))
            {
                o.CertOut = Path.Combine(o.Root, ".standin", "cert.pem");
                Directory.CreateDirectory(Path.GetDirectoryName(o.CertOut));
            }
            // Codes the cloud "mails" are printed even with --quiet.
            o.Log = s =>
            {
                if (!quiet || s.StartsWith("cloud:"))
                {
                    Console.WriteLine(s);
                }
            };
            using (var server = Server.Start(o))
            {
                Console.WriteLine("stand-in server on 127.0.0.1: box https {0}, web https {1}, http {2}, cloud https {3}; certificate {4}",
                    server.BoxPort, server.WebPort, server.HttpPort, server.CloudPort, o.CertOut);
                var done = new ManualResetEventSlim();
                using (System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, e => { e.Cancel = true; done.Set(); }))
                using (System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, e => { e.Cancel = true; done.Set(); }))
                {
                    done.Wait();
                }
            }
            return 0;
        }
    }
}
