/*
 * Drives the Downloader form end to end. One test calls the assembly's entry point with a single
 * argument and expects an ArgumentException. The other builds a 7z package holding a shell script
 * named as the player executable and serves it through a local web seed. It then runs the form on
 * its own STA thread through Application.Run. Afterwards it checks the extracted file, that
 * tempInstall is gone, the desktop shortcut's target, and that the script ran.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class DownloaderTests
    {
        [Fact]
        public void StartingWithFewerThanTwoArgumentsThrowsBeforeAnyWindow()
        {
            MethodInfo main = typeof(Downloader).Assembly.EntryPoint;

            // Invoke wraps whatever Main throws in TargetInvocationException, so the real type is
            // read from InnerException.
            var thrown = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new[] { "package.torrent" } }));
            Assert.IsType<ArgumentException>(thrown.InnerException);
        }

        [Fact]
        public void DownloadsExtractsMakesTheShortcutStartsThePlayerAndEnds()
        {
            string root = Files.NewFolder();
            string staging = Path.Combine(root, "staging", "RemixOSPlayer");
            Directory.CreateDirectory(staging);
            // A script stands in for the player. Running it leaves ran.txt in its working
            // directory, which the test expects to be target.
            File.WriteAllText(Path.Combine(staging, "RemixOSPlayer.exe"), "#!/bin/sh\necho ran > ran.txt\n");
            Files.Run(staging, "chmod", "+x RemixOSPlayer.exe");
            Files.Run(Path.Combine(root, "staging"), "7z", "a ../package.7z RemixOSPlayer");
            byte[] package = File.ReadAllBytes(Path.Combine(root, "package.7z"));
            string target = Path.Combine(root, "install", "RemixOSPlayer");
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Remix OS Player.lnk");
            // Deleted first, so the later read can only see a shortcut written by this run.
            File.Delete(shortcut);
            string title = null;
            bool ended = false;

            using (var server = new LocalServer(LocalServer.Serve(package)))
            {
                string torrent = Files.Torrent(root, "package.7z", package, server.Url("package.7z"));
                var ui = new Thread(() =>
                {
                    var downloadDialog = new Downloader(torrent, target);
                    downloadDialog.StartPlayerAfterDownloadComplete = true;
                    title = downloadDialog.Text;
                    Application.Run(downloadDialog);
                    ended = true;
                });
                // Windows Forms needs an STA thread. The 120-second join fails the test if the
                // form never closes by itself.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(ui.Join(TimeSpan.FromSeconds(120)));
            }

            Assert.True(ended);
            Assert.Equal("Remix OS Player Downloader", title);
            Assert.True(File.Exists(Path.Combine(root, "install", "RemixOSPlayer", "RemixOSPlayer.exe")));
            Assert.False(Directory.Exists(Path.Combine(target, "tempInstall")));
            // The shortcut is read as text lines, one of which must be TargetPath= with the
            // extracted exe's path.
            Assert.Contains("TargetPath=" + Path.Combine(target, "RemixOSPlayer.exe"), File.ReadAllLines(shortcut));
            // Polled for up to 10 seconds because the script may still be running after the form
            // has closed.
            Files.WaitUntil(() => File.Exists(Path.Combine(target, "ran.txt")), 10);
        }
    }
}
