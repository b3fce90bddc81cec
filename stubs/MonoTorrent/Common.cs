// Stand-in for MonoTorrent (no registry serves it): the metainfo of a .torrent file. The BitTorrent
// work itself is handed on to aria2c (see Client.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MonoTorrent.BEncoding;

namespace MonoTorrent.Common
{
    public enum TorrentState
    {
        Stopped,
        Stopping,
        Hashing,
        Downloading,
        Seeding,
        Error
    }

    public class InfoHash
    {
        public byte[] Hash { get; private set; }

        public InfoHash(byte[] hash)
        {
            Hash = hash;
        }

        public string ToHex()
        {
            return BitConverter.ToString(Hash).Replace("-", "");
        }

        public override string ToString()
        {
            return BitConverter.ToString(Hash);
        }
    }

    public class TorrentFile
    {
        public string Path { get; internal set; }
        public long Length { get; internal set; }
        public long BytesDownloaded { get; internal set; }
        public string FullPath { get; internal set; }
    }

    public class Torrent
    {
        public string Name { get; private set; }
        public TorrentFile[] Files { get; private set; }
        public InfoHash InfoHash { get; private set; }
        internal List<List<string>> AnnounceUrls { get; private set; }
        internal string TorrentPath { get; private set; }

        /// <summary>
        /// Load keeps only the name, file list, info hash and announce tiers. Piece hashes, piece
        /// length, comment and the private flag are not read, whereas MonoTorrent's Torrent exposes
        /// them.
        /// </summary>
        public static Torrent Load(string path)
        {
            var metainfo = BEncodedValue.Decode<BEncodedDictionary>(File.ReadAllBytes(path));
            var info = (BEncodedDictionary)metainfo["info"];
            var torrent = new Torrent();
            torrent.TorrentPath = System.IO.Path.GetFullPath(path);
            torrent.Name = ((BEncodedString)info["name"]).Text;
            using (var sha1 = SHA1.Create())
            {
                torrent.InfoHash = new InfoHash(sha1.ComputeHash(info.Encode()));
            }
            if (info.ContainsKey("files"))
            {
                // A multi-file torrent keeps its files under a folder of the torrent's name.
                torrent.Files = ((BEncodedList)info["files"]).Cast<BEncodedDictionary>().Select(file => new TorrentFile
                {
                    Path = System.IO.Path.Combine(torrent.Name, System.IO.Path.Combine(((BEncodedList)file["path"]).Select(part => part.ToString()).ToArray())),
                    Length = ((BEncodedNumber)file["length"]).Number
                }).ToArray();
            }
            else
            {
                torrent.Files = new[] { new TorrentFile { Path = torrent.Name, Length = ((BEncodedNumber)info["length"]).Number } };
            }
            torrent.AnnounceUrls = new List<List<string>>();
            if (metainfo.ContainsKey("announce-list"))
            {
                foreach (BEncodedList tier in (BEncodedList)metainfo["announce-list"])
                {
                    torrent.AnnounceUrls.Add(tier.Select(url => url.ToString()).ToList());
                }
            }
            else if (metainfo.ContainsKey("announce"))
            {
                torrent.AnnounceUrls.Add(new List<string> { metainfo["announce"].ToString() });
            }
            return torrent;
        }
    }
}
