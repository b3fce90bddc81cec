// Stand-in for MonoTorrent's DHT (no registry serves MonoTorrent): aria2c runs the DHT itself. The
// listener gives aria2c's DHT port; the engine's nodes go into aria2c's DHT file before it starts
// and are read back from it after it stops (see TorrentManager in Client.cs).
using System.Net;
using MonoTorrent.Dht.Listeners;

namespace MonoTorrent.Dht.Listeners
{
    public class DhtListener
    {
        public IPEndPoint Endpoint { get; private set; }
        internal bool Started { get; private set; }

        public DhtListener(IPEndPoint endpoint)
        {
            Endpoint = endpoint;
        }

        public void Start()
        {
            Started = true;
        }
    }
}

namespace MonoTorrent.Dht
{
    public class DhtEngine
    {
        internal DhtListener Listener { get; private set; }
        internal byte[] Nodes { get; set; }
        bool started;

        internal bool Started
        {
            get { return started && Listener.Started; }
        }

        public DhtEngine(DhtListener listener)
        {
            Listener = listener;
            Nodes = new byte[0];
        }

        public void Start(byte[] nodes)
        {
            Nodes = nodes ?? new byte[0];
            started = true;
        }

        public byte[] SaveNodes()
        {
            return Nodes;
        }
    }
}
