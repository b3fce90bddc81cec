/*
 * Tests UpdateChecker's JSON parsing, its config fetch and its torrent download. Check runs
 * against LocalServer acting as an HTTP proxy. The HTTPS request arrives as a CONNECT and is
 * tunnelled through TLS with a self-signed certificate that the class makes once. The test then
 * answers the inner GET itself, so the real host is never contacted. Failures must map to
 * ServerFailureException for bad replies and to InternetConnectionException when nothing listens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RemixOSPlayer;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class UpdateCheckerTests
    {
        const string Json = "{\"version\":\"2.0.1\",\"remixOSVersion\":\"3.0.207\",\"torrentUrl\":\"http://127.0.0.1/player.torrent\"," +
            "\"buildNumber\":\"207\",\"size\":\"1000\",\"sha1sum\":\"aa\",\"torrentSha1sum\":\"bb\",\"description\":\"d\",\"releaseDate\":\"2017-01-01\"}";

        [Fact]
        public void ParseJsonReadsRequiredAndOptionalFieldsAndRefusesABadSize()
        {
            // size must be present. totalUncompressedSize is optional and reads as 0 when it is
            // absent.
            UpdateChecker.RemixOSPlayerVersion version = UpdateChecker.ParseJson(Json);
            Assert.Equal(new Version(2, 0, 1), version.version);
            Assert.Equal(1000, version.size);
            Assert.Equal(0, version.totalUncompressedSize);
            Assert.Equal("bb", version.torrentSha1sum);

            // Inserting before "size" adds the optional field. A number is read as given, and a
            // non-number falls back to 0. A non-number size, by contrast, makes ParseJson return
            // null.
            Assert.Equal(5000, UpdateChecker.ParseJson(Json.Replace("\"size\"", "\"totalUncompressedSize\":5000,\"size\"")).totalUncompressedSize);
            Assert.Equal(0, UpdateChecker.ParseJson(Json.Replace("\"size\"", "\"totalUncompressedSize\":\"many\",\"size\"")).totalUncompressedSize);
            Assert.Null(UpdateChecker.ParseJson(Json.Replace("\"1000\"", "\"big\"")));
        }

        static readonly X509Certificate2 certificate = Files.Certificate("config.player-updates.example");

        static LocalServer ConfigServer(Func<string, byte[]> respond)
        {
            return new LocalServer(respond) { Certificate = certificate };
        }

        /// <summary>Checks through a proxy on 127.0.0.1 that trusts this test's own certificate alone.</summary>
        static UpdateChecker.RemixOSPlayerVersion CheckThrough(int proxyPort)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The default proxy and the certificate callback are process-wide, so both are swapped
            // only for this call and restored in finally.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", proxyPort);
            // The server certificate is accepted only when its hash equals the test certificate's
            // thumbprint, whatever chain errors are reported.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetCertHashString() == certificate.Thumbprint;
            try
            {
                return UpdateChecker.Check();
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        [Fact]
        public void CheckReadsTheConfigAndMapsFailures()
        {
            string request = null;
            using (var server = ConfigServer(head => { request = head; return LocalServer.Response("200 OK", Encoding.UTF8.GetBytes(Json)); }))
            {
                Assert.Equal("207", CheckThrough(server.Port).buildNumber);
                // The request must go through the proxy to port 443 of the config host. The GET of
                // the config path follows the tunnel's blank line.
                Assert.StartsWith("CONNECT config.player-updates.example:443 ", request);
                Assert.Contains("\r\n\r\nGET /RemixOSPlayer/remixemu/windows/config.json ", request);
            }
            // An error status and then an unparsable body must both surface as
            // ServerFailureException.
            using (var server = ConfigServer(head => LocalServer.Response("503 Service Unavailable", new byte[0])))
            {
                Assert.Throws<UpdateChecker.ServerFailureException>(() => CheckThrough(server.Port));
            }
            using (var server = ConfigServer(head => LocalServer.Response("200 OK", Encoding.UTF8.GetBytes("no json"))))
            {
                Assert.Throws<UpdateChecker.ServerFailureException>(() => CheckThrough(server.Port));
            }
            // A port that was bound and then released has nothing listening on it, so connecting
            // to the proxy is refused.
            var nothing = new TcpListener(IPAddress.Loopback, 0);
            nothing.Start();
            int port = ((IPEndPoint)nothing.LocalEndpoint).Port;
            nothing.Stop();
            Assert.Throws<UpdateChecker.InternetConnectionException>(() => CheckThrough(port));
        }

        [Fact]
        public void GetTorrentFileSavesTheTorrentAndRefusesAWrongSha1()
        {
            // A minimal bencoded dictionary is enough to stand in for the torrent file.
            byte[] torrent = Encoding.ASCII.GetBytes("d4:infod4:name6:playeree");
            string folder = Files.NewFolder();
            var version = new UpdateChecker.RemixOSPlayerVersion();
            using (var sha1 = SHA1.Create())
            {
                // The expected sum is lowercase hex without dashes, 40 characters for SHA-1.
                version.torrentSha1sum = BitConverter.ToString(sha1.ComputeHash(torrent)).Replace("-", "").ToLower();
            }
            using (var server = new LocalServer(LocalServer.Serve(torrent)))
            {
                version.torrentUrl = server.Url("player.torrent");
                UpdateChecker.GetTorrentFile(version, Path.Combine(folder, "good.torrent"));
                Assert.Equal(torrent, File.ReadAllBytes(Path.Combine(folder, "good.torrent")));

                // A sum other than the served file's must make GetTorrentFile throw
                // ServerFailureException.
                version.torrentSha1sum = new string('0', 40);
                Assert.Throws<UpdateChecker.ServerFailureException>(() => UpdateChecker.GetTorrentFile(version, Path.Combine(folder, "bad.torrent")));
            }
        }
    }
}
