/*
 * Checks two analytics helpers against the running machine. The first test makes sure an event
 * sent through GAnalytics.SendGaEvent shows up as a console line that carries the CPU string and
 * the event's fields. The second makes sure SystemInfo's CPU, OS and virtualisation answers agree
 * with /proc/cpuinfo and /etc/os-release. The first test swaps Console.Out for a captured writer
 * and puts the real one back in finally, so later tests still write to the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RemixOSPlayer;
using Xunit;

namespace RemixOSPlayerDownloader.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public void AnEventReachesSendWithItsFieldsAndTheCpu()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The writer is synchronized because the line may be written from another thread while
            // the test polls it, so the line is waited for up to 30 seconds instead of being read
            // right after the call.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                new GAnalytics().SendGaEvent("downloader", "test_event", "a label", "7");
                Files.WaitUntil(() => output.ToString().Contains("action=test_event"), 30);
            }
            finally
            {
                Console.SetOut(console);
            }

            // Single fails the test if the event was logged twice or not at all.
            string line = output.ToString().Split('\n').Single(text => text.Contains("action=test_event"));
            Assert.Contains(" cpu=" + SystemInfo.GetCPU() + " category=downloader action=test_event label=a label value=7", line);
        }

        [Fact]
        public void SystemInfoAnswersFromThisMachine()
        {
            string cpuinfo = File.ReadAllText("/proc/cpuinfo");
            string model = Regex.Match(cpuinfo, @"model name\s*:\s*(.*)").Groups[1].Value.Trim();
            string os = Regex.Match(File.ReadAllText("/etc/os-release"), "PRETTY_NAME=\"?([^\"\n]*)").Groups[1].Value;
            // The expected status is NotIntel for any non-Intel vendor. Otherwise it is Enabled
            // when a flags line lists vmx or svm, and Disabled when none does.
            SystemInfo.VtBiosStatus vt = !cpuinfo.Contains("GenuineIntel") ? SystemInfo.VtBiosStatus.NotIntel
                : Regex.IsMatch(cpuinfo, @"^flags\s*:.*\b(vmx|svm)\b", RegexOptions.Multiline) ? SystemInfo.VtBiosStatus.Enabled
                : SystemInfo.VtBiosStatus.Disabled;

            // For example, model name "X" on 8 logical processors must give "X 8 Cores".
            Assert.Equal(model + " " + Environment.ProcessorCount + " Cores", SystemInfo.GetCPU());
            Assert.Equal(os + " " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"), SystemInfo.GetOS());
            Assert.Equal(vt, SystemInfo.getVtBiosStatus());
        }
    }
}
