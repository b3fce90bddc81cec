// Stand-in for 7-Zip's Windows 7z.exe: runs this machine's 7z (Debian's p7zip-full) with the same
// arguments, each quoted again, lets its output and errors through as they come, and exits with its
// exit code. The 7z.dll beside it is a blank placeholder: this stand-in needs no codec library.
using System;
using System.Diagnostics;
using System.Linq;

namespace SevenZip
{
    static class Program
    {
        static int Main(string[] args)
        {
            var start = new ProcessStartInfo("7z", string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"")));
            start.UseShellExecute = false;
            using (Process proc = Process.Start(start))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
    }
}
