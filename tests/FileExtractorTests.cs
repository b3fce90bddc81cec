/*
 * Tests FileExtractor on packages built with the 7z command. It covers the size reported before
 * extraction, the extracted files, and the order of progress and completion events. It also covers
 * running with no progress subscriber and the error text passed on for a truncated archive. Each
 * test instance gets its own temp folder. Events are recorded under a lock because handlers may
 * run on another thread, and completed lets a test wait for the completion callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class FileExtractorTests
    {
        readonly string folder = Files.NewFolder();
        readonly List<string> events = new List<string>();
        readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        /// <summary>
        /// Builds package.7z from staging, so the archive holds one folder with a 1000-byte exe and
        /// a 15-byte readme.
        /// </summary>
        string Package()
        {
            string player = Path.Combine(folder, "staging", "RemixOSPlayer");
            Directory.CreateDirectory(player);
            File.WriteAllBytes(Path.Combine(player, "RemixOSPlayer.exe"), new byte[1000]);
            File.WriteAllText(Path.Combine(player, "readme.txt"), "Remix OS Player");
            Files.Run(Path.Combine(folder, "staging"), "7z", "a ../package.7z RemixOSPlayer");
            return Path.Combine(folder, "package.7z");
        }

        FileExtractor NewExtractor(string target, string package)
        {
            var extractor = new FileExtractor(target, package);
            extractor.ProgressHandler += percentage => { lock (events) events.Add("progress"); };
            extractor.CompleteHandler += (success, error) =>
            {
                lock (events) events.Add(success + ": " + error);
                completed.Set();
            };
            return extractor;
        }

        [Fact]
        public void GivesTheUnpackedSizeAndExtractsThePackage()
        {
            string target = Path.Combine(folder, "target");
            Directory.CreateDirectory(target);
            FileExtractor extractor = NewExtractor(target, Package());

            // 1015 is the 1000-byte exe plus the 15-byte readme, so the size asked for is the
            // unpacked total, not the archive's length.
            Assert.Equal(1015, extractor.getTotalSize());
            extractor.Run();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            // Only the first and last events are compared, because the number of progress events
            // depends on extraction speed. Success comes with an empty error text.
            Assert.Equal(new[] { "progress", "True: " }, new[] { events[0], events[events.Count - 1] });
            Assert.Equal("Remix OS Player", File.ReadAllText(Path.Combine(target, "RemixOSPlayer", "readme.txt")));
            Assert.Equal(1000, new FileInfo(Path.Combine(target, "RemixOSPlayer", "RemixOSPlayer.exe")).Length);
        }

        [Fact]
        public void ExtractsWithACompletionSubscriberAlone()
        {
            // No ProgressHandler is attached and target is not created beforehand, so Run must
            // cope with both.
            var extractor = new FileExtractor(Path.Combine(folder, "target"), Package());
            extractor.CompleteHandler += (success, error) => { lock (events) events.Add(success + ": " + error); completed.Set(); };
            extractor.Run();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { "True: " }, events);
        }

        [Fact]
        public void ADamagedPackageFailsWith7ZipsErrorText()
        {
            string package = Package();
            byte[] bytes = File.ReadAllBytes(package);
            // Halving the archive leaves 7z unable to read it. The failure text must then carry
            // 7z's own ERROR output.
            Array.Resize(ref bytes, bytes.Length / 2);
            File.WriteAllBytes(package, bytes);

            NewExtractor(Path.Combine(folder, "target"), package).Run();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            Assert.StartsWith("False: ", events[events.Count - 1]);
            Assert.Contains("ERROR", events[events.Count - 1]);
        }
    }
}
