/*
 * Tests TorrentDownloader through its four events: progress percentages, information text, success
 * with the saved paths, and failure with a message. Success and failure both set ended. A test can
 * therefore wait for whichever comes first, or assert that neither comes after stop. Packages come
 * from LocalServer acting as the torrent's web seed and are saved in tempInstall under the test's
 * own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MonoTorrent.BEncoding;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class TorrentDownloaderTests
    {
        readonly string folder = Files.NewFolder();
        readonly List<int> progress = new List<int>();
        readonly List<string> information = new List<string>();
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        List<string> downloaded;
        string failure;

        TorrentDownloader NewDownloader(string torrent)
        {
            var downloader = new TorrentDownloader(torrent, Path.Combine(folder, "tempInstall"));
            downloader.ProgressHandler += percentage => { lock (progress) progress.Add(percentage); };
            downloader.InformationUpdateHandler += text => { lock (information) information.Add(text); };
            // downloaded and failure are written in the handlers and read only after ended.Wait
            // returns.
            downloader.SucceedHandler += files => { downloaded = files; ended.Set(); };
            downloader.FailedHandler += error => { failure = error; ended.Set(); };
            return downloader;
        }

        [Fact]
        public void DownloadsWhatTheTorrentListsFromItsWebSeed()
        {
            var content = new byte[200000];
            // Random bytes from a fixed seed make a misplaced piece fail the comparison, while
            // every run still serves the same content.
            new Random(2).NextBytes(content);
            using (var server = new LocalServer(LocalServer.Serve(content)))
            {
                NewDownloader(Files.Torrent(folder, "package.7z", content, server.Url("package.7z"))).start();

                Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
            }
            Assert.Equal(new[] { Path.Combine(folder, "tempInstall", "package.7z") }, downloaded);
            Assert.Equal(content, File.ReadAllBytes(downloaded[0]));
            Assert.Equal(100, progress.Last());
            // The first information line must give the speed with two decimals, for example
            // "Downloading... 12.34 KB/sec".
            Assert.Matches(new Regex(@"^Downloading\.\.\. \d+\.\d\d KB/sec"), information.First());
        }

        [Fact]
        public void AFileThatIsNoTorrentFailsTheDownload()
        {
            string torrent = Path.Combine(folder, "package.torrent");
            // Plain text is no bencoded torrent, so the outcome must come through FailedHandler
            // with its fixed message.
            File.WriteAllText(torrent, "no torrent");
            NewDownloader(torrent).start();

            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal("Fail to download", failure);
        }

        [Fact]
        public void AnErrorWhileDownloadingFailsTheDownload()
        {
            // The package's file can't be written where a folder of its name stands.
            Directory.CreateDirectory(Path.Combine(folder, "tempInstall", "package.7z"));
            // The server is reachable here, so the failure can only come from writing the file.
            var content = new byte[200000];
            using (var server = new LocalServer(LocalServer.Serve(content)))
            {
                NewDownloader(Files.Torrent(folder, "package.7z", content, server.Url("package.7z"))).start();

                Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
            }
            Assert.Equal("Fail to download", failure);
        }

        [Fact]
        public void StopDuringADownloadSavesResumeDataAndDhtNodes()
        {
            // 2000000 bytes at 20000 bytes/sec would take about 100 seconds. Stop therefore lands
            // mid-download once the first progress report shows the transfer has begun.
            var content = new byte[2000000];
            using (var server = new LocalServer(LocalServer.Serve(content), 20000))
            {
                string torrent = Files.Torrent(folder, "package.7z", content, server.Url("package.7z"));
                TorrentDownloader downloader = NewDownloader(torrent);
                downloader.start();
                Files.WaitUntil(() => { lock (progress) return progress.Count > 0; }, 30);
                downloader.stop();

                string fastResume = Path.Combine(folder, "tempInstall", "fastresume.data");
                // The resume file is polled for up to 60 seconds because it may appear after stop
                // returns. DhtNodes is expected beside it by then.
                Files.WaitUntil(() => File.Exists(fastResume), 60);
                Assert.True(File.Exists(Path.Combine(folder, "tempInstall", "DhtNodes")));
                string infoHash = MonoTorrent.Common.Torrent.Load(torrent).InfoHash.ToHex();
                // The resume file must be a bencoded dictionary with an entry keyed by the
                // torrent's info hash in hex.
                Assert.True(BEncodedValue.Decode<BEncodedDictionary>(File.ReadAllBytes(fastResume)).ContainsKey(infoHash));
                // After stop, five quiet seconds must pass with neither success nor failure
                // raised.
                Assert.False(ended.Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void StopWhileAFinishedPackageIsCheckedRaisesNoSuccess()
        {
            var content = new byte[2000000];
            using (var server = new LocalServer(LocalServer.Serve(content)))
            {
                Directory.CreateDirectory(Path.Combine(folder, "tempInstall"));
                // The whole package already sits in tempInstall, so the hash check can find every
                // piece without downloading.
                File.WriteAllBytes(Path.Combine(folder, "tempInstall", "package.7z"), content);
                TorrentDownloader downloader = NewDownloader(Files.Torrent(folder, "package.7z", content, server.Url("package.7z")));
                // Every progress report calls stop, so stop arrives while the existing file is
                // being checked.
                downloader.ProgressHandler += percentage => downloader.stop();
                downloader.start();

                // Stop still saves resume data, and afterwards success must never fire.
                Files.WaitUntil(() => File.Exists(Path.Combine(folder, "tempInstall", "fastresume.data")), 60);
                Assert.False(ended.Wait(TimeSpan.FromSeconds(5)));
            }
        }
    }
}
