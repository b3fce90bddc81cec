/*
 * Proves that the downloader executable still works when copied alone into an empty folder, with
 * no dependency assemblies beside it. It is started under mono with a torrent whose web seed is a
 * local server. The test passes once the bytes land in target/tempInstall.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class AssemblyLoaderTests
    {
        [Fact]
        public void TheExeCopiedAloneDownloadsWithTheDependenciesItEmbeds()
        {
            string alone = Files.NewFolder();
            string exe = Path.Combine(alone, "RemixOSPlayerDownloader.exe");
            // Only the exe is copied, so every library it needs has to come from inside it.
            File.Copy(typeof(Downloader).Assembly.Location, exe);
            var content = new byte[100000];
            var output = new StringBuilder();

            using (var server = new LocalServer(LocalServer.Serve(content)))
            {
                string torrent = Files.Torrent(alone, "package.7z", content, server.Url("package.7z"));
                // Arguments are the torrent path, then the target folder, each quoted so paths
                // with spaces survive.
                string arguments = "\"" + exe + "\" \"" + torrent + "\" \"" + Path.Combine(alone, "target") + "\"";
                using (Process downloader = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    downloader.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                    downloader.BeginOutputReadLine();
                    try
                    {
                        // JAHelper prints the event, MonoTorrent and Newtonsoft.Json drive aria2c.
                        Files.WaitUntil(() => { lock (output) return output.ToString().Contains("action=download_success"); }, 60);
                    }
                    finally
                    {
                        // The process is killed whether or not the success line came, so no mono
                        // process outlives the test.
                        downloader.Kill();
                    }
                }
            }
            // Checked after the kill: the file must hold all 100000 bytes exactly.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(alone, "target", "tempInstall", "package.7z")));
        }
    }
}
