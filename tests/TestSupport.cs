/*
 * Shared test helpers. LocalServer accepts connections on a background thread and answers each on
 * its own thread. It reads the request head, tunnels a CONNECT through TLS when a certificate is
 * set, and writes whatever respond returns, throttled when a rate is given. Files creates unique
 * temp folders, writes single-file torrents with a web seed, and makes self-signed certificates
 * with openssl. It also runs external commands while asserting their exit code, and polls a
 * condition until a deadline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MonoTorrent.BEncoding;
using Xunit;

// TorrentDownloader's listen port is fixed, and the windows share one display: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemixOSPlayerDownloader.Tests
{
    /// <summary>
    /// An HTTP server of the tests on 127.0.0.1: each request is answered with respond(request head),
    /// then the connection closes. With bytesPerSecond above 0 the answer goes out slowly. With a
    /// Certificate, a CONNECT request opens a TLS tunnel, and its head is handed on with the head inside.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads the choice back after Start has
        /// bound it.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, byte[]> respond;
        readonly int bytesPerSecond;
        /// <summary>
        /// When this stays null, a CONNECT head gets no tunnel and is passed to respond like any
        /// other head.
        /// </summary>
        public X509Certificate2 Certificate;

        public LocalServer(Func<string, byte[]> respond, int bytesPerSecond = 0)
        {
            this.respond = respond;
            this.bytesPerSecond = bytesPerSecond;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + "/" + path;
        }

        public static byte[] Response(string status, byte[] body, string headers = "")
        {
            // Connection: close matches the server closing the socket after one answer. Extra
            // headers must each end in CRLF, because the blank line follows them directly.
            string head = "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n" + headers + "\r\n";
            return Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
        }

        /// <summary>Serves content, or the byte range that a Range header asks for.</summary>
        public static Func<string, byte[]> Serve(byte[] content)
        {
            return head =>
            {
                Match range = Regex.Match(head, @"Range: bytes=(\d+)-(\d*)", RegexOptions.IgnoreCase);
                if (!range.Success)
                {
                    return Response("200 OK", content);
                }
                int from = int.Parse(range.Groups[1].Value);
                // For 100000 bytes, "bytes=16384-" runs to 99999, and "bytes=0-200000" is clipped
                // to 99999. So "bytes=0-16383" sends 16384 bytes with Content-Range bytes
                // 0-16383/100000.
                int to = range.Groups[2].Value == "" ? content.Length - 1 : Math.Min(int.Parse(range.Groups[2].Value), content.Length - 1);
                return Response("206 Partial Content", content.Skip(from).Take(to - from + 1).ToArray(),
                    "Content-Range: bytes " + from + "-" + to + "/" + content.Length + "\r\n");
            };
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    // AcceptTcpClient throws once Dispose stops the listener, which ends this loop
                    // through the catch.
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Answer(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The server is stopped.
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    string head = ReadHead(stream);
                    // The CONNECT head arrives in plain text first. Only after the 200 reply and
                    // the TLS handshake can the inner head be read, and the two are joined so that
                    // respond sees both.
                    if (Certificate != null && head.StartsWith("CONNECT "))
                    {
                        byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(Certificate);
                        stream = tls;
                        head += ReadHead(stream);
                    }
                    byte[] answer = respond(head);
                    // With a rate, a tenth of it goes out every 100 ms. At 20000 bytes/sec that is
                    // 2000-byte chunks, so 2000000 bytes take about 100 seconds. Without a rate,
                    // the whole answer is one write.
                    int chunk = bytesPerSecond > 0 ? bytesPerSecond / 10 : answer.Length;
                    for (int offset = 0; offset < answer.Length; offset += chunk)
                    {
                        stream.Write(answer, offset, Math.Min(chunk, answer.Length - offset));
                        Thread.Sleep(bytesPerSecond > 0 ? 100 : 0);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            // Reading byte by byte consumes nothing past the blank line, so after a CONNECT the
            // TLS handshake bytes stay in the stream. A close before the blank line throws.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    throw new EndOfStreamException();
                }
                head.Append((char)next);
            }
            return head.ToString();
        }

        public void Dispose()
        {
            // Only the listener stops; answers already under way finish on their background
            // threads.
            listener.Stop();
        }
    }

    static class Files
    {
        public static string NewFolder()
        {
            // A fresh GUID per call keeps every test's files apart under one shared parent folder.
            string path = Path.Combine(Path.GetTempPath(), "downloader-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writes a single-file torrent of content whose web seed (url-list) is webSeed.</summary>
        public static string Torrent(string folder, string name, byte[] content, string webSeed)
        {
            // With 16384-byte pieces, 100000 bytes make 7 pieces, the last one 1696 bytes, and so
            // 140 bytes of SHA-1 hashes in pieces.
            const int pieceLength = 16384;
            var pieces = new MemoryStream();
            using (var sha1 = SHA1.Create())
            {
                for (int offset = 0; offset < content.Length; offset += pieceLength)
                {
                    pieces.Write(sha1.ComputeHash(content, offset, Math.Min(pieceLength, content.Length - offset)), 0, 20);
                }
            }
            var info = new BEncodedDictionary
            {
                { "name", (BEncodedString)name },
                { "length", new BEncodedNumber(content.Length) },
                { "piece length", new BEncodedNumber(pieceLength) },
                { "pieces", new BEncodedString(pieces.ToArray()) }
            };
            string path = Path.Combine(folder, name + ".torrent");
            // url-list sits beside info rather than inside it, so the web seed URL does not change
            // the info hash.
            File.WriteAllBytes(path, new BEncodedDictionary { { "info", info }, { "url-list", (BEncodedString)webSeed } }.Encode());
            return path;
        }

        /// <summary>A self-signed certificate for host, made with openssl.</summary>
        public static X509Certificate2 Certificate(string host)
        {
            string folder = NewFolder();
            // The key is left unencrypted and the certificate is valid for one day, with the host
            // as its common name.
            Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=" + host);
            Run(folder, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test " +
                "-keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // The password matches the -passout given to openssl just above.
            return new X509Certificate2(Path.Combine(folder, "cert.pfx"), "test");
        }

        /// <summary>Runs a command of this machine (7z, chmod, openssl) in folder.</summary>
        public static void Run(string folder, string command, string arguments)
        {
            var start = new ProcessStartInfo(command, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process proc = Process.Start(start))
            {
                // Output is drained before WaitForExit, so a command that prints a lot cannot
                // stall on a full pipe.
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(0, proc.ExitCode);
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is tested before the clock, so one that is already true passes
                // even with zero seconds. Otherwise it is rechecked every 100 ms until the
                // deadline fails the assertion.
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
