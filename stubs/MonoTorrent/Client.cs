// Stand-in for MonoTorrent (no registry serves it): the engine and the torrent manager hand the
// BitTorrent work (trackers, DHT, peers and web seeds) on to Debian's aria2c, driven through its
// JSON-RPC interface on 127.0.0.1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MonoTorrent.BEncoding;
using MonoTorrent.Client.Encryption;
using MonoTorrent.Client.Tracker;
using MonoTorrent.Common;
using MonoTorrent.Dht;
using Newtonsoft.Json.Linq;

namespace MonoTorrent.Client.Encryption
{
    [Flags]
    public enum EncryptionTypes
    {
        None = 0,
        PlainText = 1,
        RC4Header = 2,
        RC4Full = 4,
        All = PlainText | RC4Header | RC4Full
    }
}

namespace MonoTorrent.Client
{
    public class EngineSettings
    {
        public string SavePath { get; set; }
        public int ListenPort { get; set; }
        /// <summary>
        /// This stub never reads PreferEncryption and never hands it to aria2c. AllowedEncryption
        /// matters only through its PlainText bit, which Start turns into --bt-require-crypto.
        /// </summary>
        public bool PreferEncryption { get; set; }
        public EncryptionTypes AllowedEncryption { get; set; }

        public EngineSettings(string savePath, int listenPort)
        {
            SavePath = savePath;
            ListenPort = listenPort;
            AllowedEncryption = EncryptionTypes.All;
        }
    }

    public class TorrentSettings
    {
        public int MaxConnections { get; set; }
        public int MaxDownloadSpeed { get; set; }
        public int MaxUploadSpeed { get; set; }

        // aria2c has no setting for upload slots.
        public TorrentSettings(int uploadSlots, int maxConnections, int maxDownloadSpeed, int maxUploadSpeed)
        {
            MaxConnections = maxConnections;
            MaxDownloadSpeed = maxDownloadSpeed;
            MaxUploadSpeed = maxUploadSpeed;
        }
    }

    public class ClientEngine : IDisposable
    {
        readonly List<TorrentManager> torrents = new List<TorrentManager>();

        public EngineSettings Settings { get; private set; }
        public DhtEngine DhtEngine { get; private set; }

        public int TotalDownloadSpeed
        {
            get { return torrents.Sum(manager => manager.DownloadSpeed); }
        }

        public ClientEngine(EngineSettings settings)
        {
            Settings = settings;
        }

        public void ChangeListenEndpoint(IPEndPoint endpoint)
        {
            // Only the port is kept: the endpoint's address is dropped. The new port reaches
            // aria2c only on the next Start, unlike MonoTorrent, which moves its listener to the
            // new endpoint.
            Settings.ListenPort = endpoint.Port;
        }

        public void RegisterDht(DhtEngine engine)
        {
            DhtEngine = engine;
        }

        public void Register(TorrentManager manager)
        {
            manager.Engine = this;
            torrents.Add(manager);
        }

        public void Dispose()
        {
            foreach (var manager in torrents)
            {
                manager.Stop();
            }
        }
    }

    public class TorrentStateChangedEventArgs : EventArgs
    {
        public TorrentState OldState { get; private set; }
        public TorrentState NewState { get; private set; }

        public TorrentStateChangedEventArgs(TorrentState oldState, TorrentState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }

    public class PeersAddedEventArgs : EventArgs
    {
    }

    public class FastResume
    {
        /// <summary>
        /// In this stub, resume data holds nothing but the info hash, and LoadFastResume only
        /// checks that the hash matches. MonoTorrent's FastResume also records which pieces are
        /// done. Here that progress lives in aria2c's own files in the save path.
        /// </summary>
        public InfoHash InfoHash { get; private set; }

        internal FastResume(InfoHash infoHash)
        {
            InfoHash = infoHash;
        }

        public FastResume(BEncodedDictionary data)
        {
            InfoHash = new InfoHash(((BEncodedString)data["infohash"]).TextBytes);
        }

        public BEncodedDictionary Encode()
        {
            return new BEncodedDictionary { { "infohash", new BEncodedString(InfoHash.Hash) } };
        }
    }

    /// <summary>
    /// Runs aria2c on the torrent file, and polls aria2.tellStatus about every second for the
    /// files' progress, the download speed and the state. aria2c keeps partial data and its
    /// control file in the save path, so a stopped download continues on the next start.
    /// </summary>
    public class TorrentManager
    {
        readonly object stateLock = new object();
        Process aria2c;
        string gid;
        int rpcPort;
        string dhtFile;
        bool stopRequested;
        int connections;

        public Torrent Torrent { get; private set; }
        public string SavePath { get; private set; }
        public TorrentSettings Settings { get; private set; }
        public TrackerManager TrackerManager { get; private set; }
        public TorrentState State { get; private set; }
        internal ClientEngine Engine { get; set; }
        internal int DownloadSpeed { get; private set; }

        public event EventHandler<PeersAddedEventArgs> PeersFound;
        public event EventHandler<TorrentStateChangedEventArgs> TorrentStateChanged;

        public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
        {
            Torrent = torrent;
            SavePath = savePath;
            Settings = settings;
            TrackerManager = new TrackerManager(torrent.AnnounceUrls);
            foreach (var file in torrent.Files)
            {
                file.FullPath = Path.Combine(savePath, file.Path);
            }
        }

        public void LoadFastResume(FastResume data)
        {
            if (data.InfoHash.ToHex() != Torrent.InfoHash.ToHex())
            {
                throw new ArgumentException("The fast resume data is for another torrent");
            }
        }

        public FastResume SaveFastResume()
        {
            return new FastResume(Torrent.InfoHash);
        }

        public void Start()
        {
            var random = new Random();
            gid = string.Concat(Enumerable.Range(0, 16).Select(i => random.Next(16).ToString("x")));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            rpcPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            DhtEngine dht = Engine.DhtEngine;
            dhtFile = Path.Combine(Path.GetTempPath(), "aria2c-dht-" + gid + ".dat");
            if (dht.Nodes.Length > 0)
            {
                File.WriteAllBytes(dhtFile, dht.Nodes);
            }
            EngineSettings engineSettings = Engine.Settings;
            bool requireCrypto = (engineSettings.AllowedEncryption & EncryptionTypes.PlainText) == 0;
            string arguments = string.Format(
                "--enable-rpc --rpc-listen-port={0} --gid={1} --dir=\"{2}\" --listen-port={3} " +
                "--enable-dht={4} --dht-listen-port={5} --dht-file-path=\"{6}\" --bt-max-peers={7} " +
                "--max-download-limit={8} --max-upload-limit={9} --bt-require-crypto={10} --seed-time=0 " +
                "--check-integrity=true --stop-with-process={11} --summary-interval=0 --console-log-level=warn \"{12}\"",
                rpcPort, gid, SavePath, engineSettings.ListenPort,
                dht.Started.ToString().ToLower(), dht.Listener.Endpoint.Port, dhtFile, Settings.MaxConnections,
                Settings.MaxDownloadSpeed, Settings.MaxUploadSpeed, requireCrypto.ToString().ToLower(),
                Process.GetCurrentProcess().Id, Torrent.TorrentPath);
            stopRequested = false;
            aria2c = Process.Start(new ProcessStartInfo("aria2c", arguments) { UseShellExecute = false });
            // State becomes Hashing on every start, because aria2c is always run with
            // --check-integrity=true. MonoTorrent skips the hash check once fast resume data has
            // been loaded.
            SetState(TorrentState.Hashing);
            new Thread(Poll) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (stateLock)
            {
                if (State == TorrentState.Stopped || State == TorrentState.Stopping)
                {
                    return;
                }
                stopRequested = true;
                if (aria2c == null || aria2c.HasExited)
                {
                    SetState(TorrentState.Stopped);
                    return;
                }
                SetState(TorrentState.Stopping);
            }
            try
            {
                Call("aria2.shutdown");
            }
            catch (WebException)
            {
                // The RPC interface is not up yet: end aria2c outright.
                aria2c.Kill();
            }
        }

        void Poll()
        {
            while (!aria2c.HasExited)
            {
                try
                {
                    Update((JObject)Call("aria2.tellStatus", gid)["result"]);
                }
                catch (WebException)
                {
                    // aria2c is starting or shutting down.
                }
                Thread.Sleep(1000);
            }
            DownloadSpeed = 0;
            if (File.Exists(dhtFile))
            {
                Engine.DhtEngine.Nodes = File.ReadAllBytes(dhtFile);
                File.Delete(dhtFile);
            }
            lock (stateLock)
            {
                SetState(stopRequested ? TorrentState.Stopped : TorrentState.Error);
            }
        }

        void Update(JObject status)
        {
            var files = (JArray)status["files"];
            for (int i = 0; i < files.Count && i < Torrent.Files.Length; i++)
            {
                Torrent.Files[i].BytesDownloaded = (long)files[i]["completedLength"];
            }
            DownloadSpeed = (int)status["downloadSpeed"];
            // PeersFound fires once whenever aria2c's connection count rises between polls. For
            // example, 3 connections then 5 gives found = 2 and one event, while a fall from 5 to
            // 4 gives none. The event args carry no peer counts, unlike MonoTorrent's
            // PeersAddedEventArgs.
            int found = (int)status["connections"] - connections;
            connections += found;
            if (found > 0 && PeersFound != null)
            {
                PeersFound(this, new PeersAddedEventArgs());
            }
            lock (stateLock)
            {
                if (stopRequested)
                {
                    return;
                }
                switch ((string)status["status"])
                {
                    case "complete":
                        SetState(TorrentState.Seeding);
                        break;
                    case "error":
                    case "removed":
                        SetState(TorrentState.Error);
                        break;
                    default:
                        bool hashing = status["verifiedLength"] != null || status["verifyIntegrityPending"] != null;
                        SetState(hashing ? TorrentState.Hashing : TorrentState.Downloading);
                        break;
                }
            }
        }

        JToken Call(string method, params object[] parameters)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + rpcPort + "/jsonrpc");
            request.Method = "POST";
            request.Proxy = null;
            request.ContentType = "application/json";
            var body = new JObject { { "jsonrpc", "2.0" }, { "id", "1" }, { "method", method }, { "params", new JArray(parameters) } };
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        void SetState(TorrentState state)
        {
            TorrentState oldState = State;
            if (oldState == state)
            {
                return;
            }
            State = state;
            if (TorrentStateChanged != null)
            {
                TorrentStateChanged(this, new TorrentStateChangedEventArgs(oldState, state));
            }
        }
    }
}

namespace MonoTorrent.Client.Tracker
{
    public class AnnounceResponseEventArgs : EventArgs
    {
        public bool Successful { get; private set; }
        public Tracker Tracker { get; private set; }
    }

    public class Tracker
    {
        readonly string url;

        // aria2c makes the announces itself and reports none of them through its RPC interface,
        // so this event is never raised.
#pragma warning disable 67
        public event EventHandler<AnnounceResponseEventArgs> AnnounceComplete;
#pragma warning restore 67

        internal Tracker(string url)
        {
            this.url = url;
        }

        public override string ToString()
        {
            return url;
        }
    }

    public class TrackerTier
    {
        readonly Tracker[] trackers;

        internal TrackerTier(IEnumerable<string> urls)
        {
            trackers = urls.Select(url => new Tracker(url)).ToArray();
        }

        public Tracker[] GetTrackers()
        {
            return trackers;
        }
    }

    public class TrackerManager : IEnumerable<TrackerTier>
    {
        readonly List<TrackerTier> tiers;

        internal TrackerManager(IEnumerable<List<string>> announceUrls)
        {
            tiers = announceUrls.Select(tier => new TrackerTier(tier)).ToList();
        }

        public IEnumerator<TrackerTier> GetEnumerator()
        {
            return tiers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
