/*
 * Entry point: installs the embedded-assembly resolver first, requires two arguments (torrent file
 * and target folder), and runs the download window, which is told to start the player once the
 * download completes.
 */
using System;
using System.Windows.Forms;

namespace RemixOSPlayerDownloader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Must come first so that embedded assemblies resolve when Downloader's types are
            // first needed.
            Costura.AssemblyLoader.Attach();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any arguments after the second are ignored.
            if (args.Length < 2)
            {
                throw new ArgumentException("must sepcify two arguments: torrentPath targetFolder");
            }
            var torrentPath = args[0];
            var targetFolder = args[1];
            Downloader downloadDialog = new Downloader(torrentPath, targetFolder);
            downloadDialog.StartPlayerAfterDownloadComplete = true;
            Application.Run(downloadDialog);
        }
    }
}
