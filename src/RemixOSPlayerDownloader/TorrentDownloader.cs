/*
 * Downloads the content of one .torrent file with MonoTorrent on a background thread and reports
 * through four events. StartEngine configures the engine and DHT on a fixed port, restores DHT
 * nodes and fast-resume data saved in the download folder, registers and starts the torrent, then
 * polls every 500 ms. The loop ends when the torrent stops, seeds or errors, or when stop sets the
 * stopping flag. shutdown then saves the DHT nodes and resume data and disposes the engine. Fully
 * downloaded files go to SucceedHandler; if there are none, FailedHandler is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;

using MonoTorrent.Client;
using MonoTorrent.Common;
using MonoTorrent.Client.Tracker;
using MonoTorrent.BEncoding;
using MonoTorrent.Dht;
using MonoTorrent.Dht.Listeners;


namespace RemixOSPlayerDownloader
{
    class TorrentDownloader
    {
        /// <summary>
        /// Shared by the peer listener and the DHT listener.
        /// </summary>
        const int LISTEN_PORT = 12567;
        //this function is called in seperated thread.
        public delegate void OnSucceedHandler(List<String> fileList);
        public delegate void OnInformationUpdateHandler(string information);
        public delegate void OnProgressHandler(int percentage);
        public delegate void OnFailedHandler(string errorMessage);

        /// <summary>
        /// This file and fastResumeFile both sit in the download folder, so a later run into the
        /// same folder picks them up.
        /// </summary>
        string dhtNodeFile;
        private string downloadsPath;
        string fastResumeFile;
        ClientEngine engine;
        TorrentManager torrentManager;
        private string torrentPath;
        /// <summary>
        /// Set by stop from another thread and checked by the loop on every 500 ms tick.
        /// </summary>
        private bool stopping = false;

        /// <summary>
        /// All four events are raised on the engine thread and invoked without null checks, so
        /// attach handlers before start. An ObjectDisposedException thrown by a handler, such as
        /// one from a closed form, is swallowed.
        /// </summary>
        public event OnFailedHandler FailedHandler;
        public event OnProgressHandler ProgressHandler;
        public event OnSucceedHandler SucceedHandler;
        public event OnInformationUpdateHandler InformationUpdateHandler;

        public TorrentDownloader(string torrentPath, String downloadsPath)
        {
            this.torrentPath = torrentPath;
            this.downloadsPath = downloadsPath;
            fastResumeFile = System.IO.Path.Combine(downloadsPath, "fastresume.data");
            dhtNodeFile = System.IO.Path.Combine(downloadsPath, "DhtNodes");
            //hook unhandled execption.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((sender, e)=> {
                Console.WriteLine(e.ExceptionObject);
                // Shutdown is attempted only once StartEngine has created the torrent manager.
                if (torrentManager != null)
                    shutdown();
            });
        }

        /// <summary>
        /// Returns at once; StartEngine runs on a new foreground thread, which keeps the process
        /// alive until that thread ends.
        /// </summary>
        public void start()
        {
            Thread thread = new Thread(new ThreadStart(StartEngine));
            thread.Start();
        }

        /// <summary>
        /// Only requests a stop: the loop notices within one tick and runs shutdown on the engine
        /// thread.
        /// </summary>
        public void stop()
        {
            this.stopping = true;
        }

        void StartEngine()
        {
            Torrent torrent = null;
            // The save path is downloadsPath, the same folder that holds the resume and DHT node
            // files.
            EngineSettings engineSettings = new EngineSettings(downloadsPath, LISTEN_PORT);
            engineSettings.PreferEncryption = false;
            engineSettings.AllowedEncryption = MonoTorrent.Client.Encryption.EncryptionTypes.All;
            TorrentSettings torrentDefaults = new TorrentSettings(4, 150, 0, 0);
            engine = new ClientEngine(engineSettings);
            engine.ChangeListenEndpoint(new IPEndPoint(IPAddress.Any, LISTEN_PORT));

            // Stays null when the node file is missing or unreadable; the DHT then starts without
            // saved nodes.
            byte[] nodes = null;
            try
            {
                nodes = File.ReadAllBytes(dhtNodeFile);
            }
            catch
            {
                Console.WriteLine("No existing dht nodes could be loaded");
            }

            //DHT is used to enhance download speed.
            DhtListener dhtListner = new DhtListener(new IPEndPoint(IPAddress.Any, LISTEN_PORT));
            DhtEngine dht = new DhtEngine(dhtListner);
            engine.RegisterDht(dht);
            dhtListner.Start();
            engine.DhtEngine.Start(nodes);

            if (!Directory.Exists(engine.Settings.SavePath))
            {
                Directory.CreateDirectory(engine.Settings.SavePath);
            }

            // A missing or undecodable resume file gives an empty dictionary, so no resume data is
            // applied below.
            BEncodedDictionary fastResume;
            try
            {
                fastResume = BEncodedValue.Decode<BEncodedDictionary>(File.ReadAllBytes(fastResumeFile));
            }
            catch
            {
                fastResume = new BEncodedDictionary();
            }

            try
            {
                torrent = Torrent.Load(torrentPath);
                Console.WriteLine(torrent.InfoHash.ToString());
            }
            catch (Exception e)
            {
                Console.Write("Couldn't decode {0}: ", torrentPath);
                Console.WriteLine(e.Message);
                // Fails before torrentManager is assigned, so the unhandled-exception hook will
                // not call shutdown for this engine.
                engine.Dispose();
                try { FailedHandler.Invoke("Fail to download"); } catch (System.ObjectDisposedException) { ;}
                return;
            }

            torrentManager = new TorrentManager(torrent, downloadsPath, torrentDefaults);
            // Resume entries are keyed by the info hash in hex, which is the same key shutdown
            // writes.
            if (fastResume.ContainsKey(torrent.InfoHash.ToHex()))
            {
                torrentManager.LoadFastResume(new FastResume((BEncodedDictionary)fastResume[torrent.InfoHash.ToHex()]));
            }
            engine.Register(torrentManager);

            torrentManager.PeersFound += new EventHandler<PeersAddedEventArgs>(manager_PeersFound);

            torrentManager.TorrentStateChanged +=
            new EventHandler<TorrentStateChangedEventArgs>((o, e) =>
            {
                Console.WriteLine("OldState: " + e.OldState.ToString() + " NewState: " + e.NewState.ToString());
            });

            // Every time the tracker's state changes, this is fired
            foreach (TrackerTier tier in torrentManager.TrackerManager)
            {
                foreach (MonoTorrent.Client.Tracker.Tracker t in tier.GetTrackers())
                {
                    t.AnnounceComplete += new System.EventHandler<MonoTorrent.Client.Tracker.AnnounceResponseEventArgs>((sender, e) => {
                        Console.WriteLine(string.Format("{0}: {1}", e.Successful, e.Tracker.ToString()));
                    });
                }
            }


            // Start the torrentmanager. The file will then hash (if required) and begin downloading/seeding
            torrentManager.Start();
            int i = 0;
            bool running = true;
            StringBuilder sb = new StringBuilder();
            while (running)
            {
                if (stopping)
                {
                    shutdown();
                    return;
                }
                // Every fourth tick, about every 2 seconds, the state is checked and speed and
                // progress are published. The first check happens on the first pass because i
                // starts at 0. Between checks the loop may sleep up to about 2 s past completion.
                if (i++ % 4 == 0)
                {
                    sb.Remove(0, sb.Length);
                    // Stopped, Seeding or Error ends the loop; Seeding means every piece is present.
                    running = torrentManager.State != TorrentState.Stopped && torrentManager.State != TorrentState.Seeding && torrentManager.State != TorrentState.Error;
                    // Converts bytes per second to KB/s; for example, 153600 gives "150.00
                    // KB/sec".
                    AppendFormat(sb, "Downloading... {0:0.00} KB/sec", engine.TotalDownloadSpeed / 1024.0);
                    try
                    {
                        InformationUpdateHandler.Invoke(sb.ToString());
                    }
                    catch (System.ObjectDisposedException)
                    {

                    }
                    //calculate the total size of all files.
                    Int64 totalFileLength = 0;
                    // Sums over all files; for example, 300 MB downloaded of 1200 MB gives
                    // 300*100/1200 = 25.
                    Int64 totalBytesDownloaded = 0;
                    if (torrentManager.Torrent != null)
                    {
                    foreach (var file in torrentManager.Torrent.Files)
                    {
                        totalFileLength += file.Length;
                        totalBytesDownloaded += file.BytesDownloaded;
                    }
                    }
                    //update progress.
                    try
                    {
                        // Multiplying before dividing keeps integer precision, and the cast
                        // truncates, so 99.9% is reported as 99.
                        ProgressHandler.Invoke((int)(totalBytesDownloaded * 100 / totalFileLength));
                    }
                    catch (System.ObjectDisposedException)
                    { 

                    }
                }
                System.Threading.Thread.Sleep(500); // We need to keep update the console window
            }
            // Only fully downloaded files are reported. If none are, the failure event is raised.
            List<String> downloadedFileList = new List<string>();
            // A file counts only when BytesDownloaded equals its Length, so a torrent that ends in
            // Stopped or Error may report only part of its files.
            foreach (var file in torrentManager.Torrent.Files)
            {
                if (file.BytesDownloaded == file.Length)
                {
                    downloadedFileList.Add(file.FullPath);
                }
            }
            // Runs before either event is raised, so resume data and DHT nodes are already on disk
            // when the handlers run.
            shutdown();
            if (downloadedFileList.Count > 0)
            {
                try
                {
                    SucceedHandler.Invoke(downloadedFileList);
                }
                catch (System.ObjectDisposedException) { ;}
            }
            else
            {
                try { FailedHandler.Invoke("Fail to download"); } catch (System.ObjectDisposedException) { ;}
            }
        }

        /// <summary>
        /// Logs the torrent name and state each time peers are added.
        /// </summary>
        void manager_PeersFound(object sender, PeersAddedEventArgs e)
        {
            Console.WriteLine("{0} is {1}", torrentManager.Torrent.Name, torrentManager.State);
        }

        /// <summary>
        /// Appends the formatted text and then a newline; a null argument array appends the string
        /// as it is.
        /// </summary>
        void AppendFormat(StringBuilder sb, string str, params object[] formatting)
        {
            if (formatting != null)
                sb.AppendFormat(str, formatting);
            else
                sb.Append(str);
            sb.AppendLine();
        }

        /// <summary>
        /// Blocks the calling thread: it stops the torrent and polls every 250 ms until it reports
        /// Stopped, and only then saves fast-resume data. The resume file is rewritten with just
        /// this torrent's entry. DHT nodes are saved before the engine is disposed.
        /// </summary>
        void shutdown()
        {
            BEncodedDictionary fastResume = new BEncodedDictionary();

            torrentManager.Stop();
            while (torrentManager.State != TorrentState.Stopped)
            {
                Console.WriteLine("{0} is {1}", torrentManager.Torrent.Name, torrentManager.State);
                System.Threading.Thread.Sleep(250);
            }
            fastResume.Add(torrentManager.Torrent.InfoHash.ToHex(), torrentManager.SaveFastResume().Encode());

            File.WriteAllBytes(dhtNodeFile, engine.DhtEngine.SaveNodes());
            File.WriteAllBytes(fastResumeFile, fastResume.Encode());
            engine.Dispose();
            // Flushes and closes every Debug trace listener, so they receive no output after this.
            foreach (TraceListener listener in Debug.Listeners)
            {
                listener.Flush();
                listener.Close();
            }
            // We need to give enough time for the port forwarder to sucessfully remove the port mapping(s) from our router. I would say 2 seconds is the bare
            // minumim we could use. Perhaps 5 seconds would be better to be safe?
            System.Threading.Thread.Sleep(2000);
        }
    }
}
