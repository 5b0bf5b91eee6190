// Stand-in for the home storage box and the account cloud, which cannot be had here: this file starts the
// listeners (box API over HTTPS, the box's FileCruiser web port over HTTPS, the box's plain HTTP port for
// streams and recordings, the cloud over HTTPS), all on 127.0.0.1, and routes each request to the handlers
// in Box*.cs and Cloud.cs. Replies are JSON objects with "rtn"/"status" as the client's callers read them.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandInServer
{
    public sealed class ServerOptions
    {
        /// <summary>Folder that holds the box's files (device path /home_owner/a.txt is Root/home_owner/a.txt).</summary>
        public string Root;
        /// <summary>Ports; 0 takes a free one.</summary>
        public int BoxPort, WebPort, HttpPort, CloudPort;
        /// <summary>PFX to serve; when empty a self-signed certificate for 127.0.0.1 is made.</summary>
        public string CertPath, CertPassword;
        /// <summary>When set, the certificate (PEM) is written there.</summary>
        public string CertOut;
        /// <summary>Accounts made at start (e-mail, password); the first one owns the box.</summary>
        public List<KeyValuePair<string, string>> Accounts = new List<KeyValuePair<string, string>>();
        /// <summary>FCInfo.modelID the box reports: 1 (FileCruiser box) or 2 (file-based box).</summary>
        public int ModelId = 2;
        /// <summary>Hex key for the invitation links (/elink/v2/USER); the client reads the same made value from its settings.</summary>
        public string EzlinkKeyHex;
        /// <summary>Folder that stands in for the USB stick (default Root/.standin/usb).</summary>
        public string UsbFolder;
        /// <summary>When set, CHKNEW offers this firmware and UPGRADE installs it.</summary>
        public string NewFirmware;
        public Action<string> Log = Console.WriteLine;
    }

    /// <summary>
    /// One running stand-in. Start it with Server.Start(options); Dispose stops it.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public int BoxPort { get; private set; }
        public int WebPort { get; private set; }
        public int HttpPort { get; private set; }
        public int CloudPort { get; private set; }
        public X509Certificate2 Certificate { get; private set; }
        internal ServerOptions Options;
        internal Box Box;
        internal Cloud Cloud;
        readonly List<WebApplication> apps = new List<WebApplication>();

        public static Server Start(ServerOptions options)
        {
            var s = new Server { Options = options };
            Directory.CreateDirectory(options.Root);
            s.Certificate = string.IsNullOrEmpty(options.CertPath) ? made.Value
                : X509CertificateLoader.LoadPkcs12FromFile(options.CertPath, options.CertPassword);
            if (!string.IsNullOrEmpty(options.CertOut))
            {
                File.WriteAllText(options.CertOut, s.Certificate.ExportCertificatePem());
            }
            s.Box = new Box(s);
            s.Cloud = new Cloud(s);
            s.BoxPort = s.Listen(options.BoxPort, true, "box");
            s.WebPort = s.Listen(options.WebPort, true, "web");
            s.HttpPort = s.Listen(options.HttpPort, false, "http");
            s.CloudPort = s.Listen(options.CloudPort, true, "cloud");
            foreach (var a in options.Accounts)
            {
                s.Cloud.AddAccount(a.Key, a.Value);
            }
            return s;
        }

        /// <summary>The last code the cloud "mailed" to this address (sign-up or reset), or "".</summary>
        public string LastCode(string email)
        {
            return Cloud.LastCode(email);
        }

        /// <summary>
        /// Trusts the certificate for this user (CurrentUser Root store, which .NET honours on Linux), so a
        /// client that checks certificates accepts the stand-in. For tests and local runs only.
        /// </summary>
        public static void TrustForCurrentUser(X509Certificate2 certificate)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                {
                    store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
                }
            }
        }

        public void Dispose()
        {
            foreach (var app in apps)
            {
                app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)app).Dispose();
            }
            apps.Clear();
        }

        // One self-signed certificate per process, so a test process trusts it once for all its servers.
        static readonly Lazy<X509Certificate2> made = new Lazy<X509Certificate2>(MakeCertificate);

        static X509Certificate2 MakeCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                // The subject names this process's certificate alone: a chain is built by the issuer's
                // name, so one left trusted by an earlier run must not stand in for it.
                var req = new CertificateRequest("CN=127.0.0.1, O=StandIn " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                san.AddDnsName("localhost");
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2)))
                {
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
        }

        int Listen(int port, bool https, string role)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // The caller (Program or a test) owns the process; the hosts do not catch Ctrl+C or SIGTERM.
            builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime>(new QuietLifetime());
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Limits.MaxRequestBodySize = null;
                k.Listen(IPAddress.Loopback, port, lo =>
                {
                    if (https)
                    {
                        lo.UseHttps(Certificate);
                    }
                });
            });
            var app = builder.Build();
            app.Run(h => Handle(h, role));
            app.StartAsync().GetAwaiter().GetResult();
            apps.Add(app);
            string addr = app.Services.GetService(typeof(Microsoft.AspNetCore.Hosting.Server.IServer)) is Microsoft.AspNetCore.Hosting.Server.IServer srv
                ? srv.Features.Get<IServerAddressesFeature>().Addresses.First() : "";
            return new Uri(addr).Port;
        }

        async Task Handle(HttpContext h, string role)
        {
            Reply reply;
            try
            {
                var c = await Ctx.Read(h, role);
                reply = role == "cloud" ? Cloud.Route(c) : Box.Route(c);
                Options.Log?.Invoke(string.Format("{0} {1} {2} -> {3}", role, h.Request.Method, c.Path, reply.Status));
            }
            catch (Exception e)
            {
                Options.Log?.Invoke(role + " " + h.Request.Path + " failed: " + e.Message);
                reply = Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "server error: " + e.GetType().Name }, 500);
            }
            await reply.Write(h);
        }
    }

    sealed class QuietLifetime : Microsoft.Extensions.Hosting.IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>One request as the handlers see it: raw path (undecoded), query, form or JSON body, headers.</summary>
    internal sealed class Ctx
    {
        public HttpContext H;
        public string Method, Path, Role, Rest = "";
        public Dictionary<string, string> Form = new Dictionary<string, string>();
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public JsonObject Json;
        public byte[] Body = new byte[0];
        public string User;

        public static async Task<Ctx> Read(HttpContext h, string role)
        {
            var c = new Ctx { H = h, Method = h.Request.Method, Role = role };
            // The raw target keeps %2F, which the FileCruiser calls use inside one path segment.
            string raw = h.Features.Get<IHttpRequestFeature>().RawTarget;
            int q = raw.IndexOf('?');
            c.Path = q >= 0 ? raw.Substring(0, q) : raw;
            if (q >= 0)
            {
                // Query values are taken as sent; callers escape a path once (Uri.EscapeDataString).
                foreach (string pair in raw.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int e = pair.IndexOf('=');
                    string k = e >= 0 ? pair.Substring(0, e) : pair;
                    c.Query[Uri.UnescapeDataString(k)] = e >= 0 ? Uri.UnescapeDataString(pair.Substring(e + 1)) : "";
                }
            }
            string type = h.Request.ContentType ?? "";
            h.Request.EnableBuffering();
            using (var ms = new MemoryStream())
            {
                await h.Request.Body.CopyToAsync(ms);
                c.Body = ms.ToArray();
            }
            h.Request.Body.Position = 0;
            if (type.StartsWith("multipart/form-data"))
            {
                // WebClient.UploadFile sends the file as a multipart part.
                var form = await h.Request.ReadFormAsync();
                foreach (var kv in form)
                {
                    c.Form[kv.Key] = kv.Value.ToString();
                }
                if (form.Files.Count > 0)
                {
                    using (var ms = new MemoryStream())
                    {
                        await form.Files[0].CopyToAsync(ms);
                        c.Body = ms.ToArray();
                    }
                }
            }
            else if (type.StartsWith("application/x-www-form-urlencoded"))
            {
                // Raw uploads may carry this type too, so the bytes stay in Body as well.
                foreach (var kv in Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(Encoding.UTF8.GetString(c.Body)))
                {
                    c.Form[kv.Key] = kv.Value.ToString();
                }
            }
            else if (type.StartsWith("application/json") && c.Body.Length > 0)
            {
                try
                {
                    c.Json = JsonNode.Parse(c.Body) as JsonObject;
                }
                catch
                {
                }
            }
            return c;
        }

        /// <summary>Form field, else query value, else JSON body field, else "".</summary>
        public string F(string key)
        {
            if (Form.TryGetValue(key, out string v) || Query.TryGetValue(key, out v))
            {
                return v;
            }
            var n = Json?[key];
            return n == null ? "" : (n is JsonValue jv && jv.TryGetValue(out string s) ? s : n.ToJsonString());
        }

        public string Header(string key)
        {
            return H.Request.Headers[key].ToString();
        }
    }

    /// <summary>What a handler answers: JSON, bytes, a file (with range support) or a bare status.</summary>
    internal sealed class Reply
    {
        public int Status = 200;
        public JsonNode Body;
        public byte[] Bytes;
        public string FilePath, ContentType = "application/octet-stream";
        public long From, Length = -1;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Reply Json(JsonNode body, int status = 200)
        {
            return new Reply { Body = body, Status = status };
        }

        public static Reply Ok(JsonObject extra = null)
        {
            var o = new JsonObject { ["rtn"] = 0, ["status"] = "ok" };
            if (extra != null)
            {
                foreach (var kv in extra.ToList())
                {
                    extra.Remove(kv.Key);
                    o[kv.Key] = kv.Value;
                }
            }
            return Json(o);
        }

        /// <summary>rtn 1 with a status text (callers compare some of these texts).</summary>
        public static Reply Fail(string status, int http = 200)
        {
            return Json(new JsonObject { ["rtn"] = 1, ["status"] = status }, http);
        }

        public static Reply Data(byte[] bytes, string contentType = "application/octet-stream")
        {
            return new Reply { Bytes = bytes, ContentType = contentType };
        }

        public static Reply Code(int status)
        {
            return new Reply { Status = status };
        }

        public async Task Write(HttpContext h)
        {
            h.Response.StatusCode = Status;
            foreach (var kv in Headers)
            {
                h.Response.Headers[kv.Key] = kv.Value;
            }
            if (Body != null)
            {
                h.Response.ContentType = "application/json; charset=utf-8";
                await h.Response.WriteAsync(Body.ToJsonString(), Encoding.UTF8);
            }
            else if (Bytes != null)
            {
                h.Response.ContentType = ContentType;
                h.Response.ContentLength = Bytes.Length;
                await h.Response.Body.WriteAsync(Bytes);
            }
            else if (FilePath != null)
            {
                h.Response.ContentType = ContentType;
                using (var fs = File.OpenRead(FilePath))
                {
                    long len = Length >= 0 ? Math.Min(Length, fs.Length - From) : fs.Length - From;
                    h.Response.ContentLength = Math.Max(0, len);
                    fs.Seek(From, SeekOrigin.Begin);
                    byte[] buf = new byte[65536];
                    while (len > 0)
                    {
                        int n = await fs.ReadAsync(buf, 0, (int)Math.Min(buf.Length, len));
                        if (n <= 0)
                        {
                            break;
                        }
                        await h.Response.Body.WriteAsync(buf, 0, n);
                        len -= n;
                    }
                }
            }
        }
    }
}
