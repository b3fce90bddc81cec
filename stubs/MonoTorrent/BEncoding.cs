// Stand-in for MonoTorrent (no registry serves it): bencoded values as .torrent files and resume data
// hold them. The BitTorrent work itself is handed on to aria2c (see Client.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MonoTorrent.BEncoding
{
    public abstract class BEncodedValue
    {
        public static T Decode<T>(byte[] data) where T : BEncodedValue
        {
            int offset = 0;
            BEncodedValue value = Decode(data, ref offset);
            if (offset != data.Length)
            {
                // Malformed input raises InvalidDataException everywhere in this stub, whereas
                // MonoTorrent raises its own BEncodingException.
                throw new InvalidDataException("Data follows the bencoded value");
            }
            return (T)value;
        }

        static BEncodedValue Decode(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
            {
                throw new InvalidDataException("Bencoded data ends too early");
            }
            switch ((char)data[offset])
            {
                case 'i':
                    return new BEncodedNumber(long.Parse(ReadUntil(data, ref offset, offset + 1, 'e')));
                case 'l':
                    var list = new BEncodedList();
                    for (offset++; Peek(data, offset) != 'e'; )
                    {
                        list.Add(Decode(data, ref offset));
                    }
                    offset++;
                    return list;
                case 'd':
                    var dictionary = new BEncodedDictionary();
                    for (offset++; Peek(data, offset) != 'e'; )
                    {
                        var key = Decode(data, ref offset) as BEncodedString;
                        if (key == null)
                        {
                            throw new InvalidDataException("A dictionary key is not a string");
                        }
                        dictionary[key] = Decode(data, ref offset);
                    }
                    offset++;
                    return dictionary;
                default:
                    int length = int.Parse(ReadUntil(data, ref offset, offset, ':'));
                    if (length < 0 || offset + length > data.Length)
                    {
                        throw new InvalidDataException("A bencoded string runs past the end");
                    }
                    var bytes = new byte[length];
                    Array.Copy(data, offset, bytes, 0, length);
                    offset += length;
                    return new BEncodedString(bytes);
            }
        }

        static char Peek(byte[] data, int offset)
        {
            if (offset >= data.Length)
            {
                throw new InvalidDataException("Bencoded data ends too early");
            }
            return (char)data[offset];
        }

        // Reads the ASCII digits from start up to the terminator and moves offset past it.
        static string ReadUntil(byte[] data, ref int offset, int start, char terminator)
        {
            int end = Array.IndexOf(data, (byte)terminator, start);
            if (end < 0)
            {
                throw new InvalidDataException("Bencoded data ends too early");
            }
            string digits = Encoding.ASCII.GetString(data, start, end - start);
            offset = end + 1;
            return digits;
        }

        public byte[] Encode()
        {
            var stream = new MemoryStream();
            Encode(stream);
            return stream.ToArray();
        }

        internal abstract void Encode(Stream stream);

        internal static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    public class BEncodedString : BEncodedValue, IComparable<BEncodedString>
    {
        public byte[] TextBytes { get; private set; }

        public string Text { get { return Encoding.UTF8.GetString(TextBytes); } }

        public BEncodedString(byte[] value)
        {
            TextBytes = value;
        }

        public static implicit operator BEncodedString(string value)
        {
            return new BEncodedString(Encoding.UTF8.GetBytes(value));
        }

        internal override void Encode(Stream stream)
        {
            Write(stream, TextBytes.Length + ":");
            stream.Write(TextBytes, 0, TextBytes.Length);
        }

        // Dictionary keys sort by their raw bytes, as bencoding requires.
        public int CompareTo(BEncodedString other)
        {
            for (int i = 0; i < Math.Min(TextBytes.Length, other.TextBytes.Length); i++)
            {
                if (TextBytes[i] != other.TextBytes[i])
                {
                    return TextBytes[i].CompareTo(other.TextBytes[i]);
                }
            }
            return TextBytes.Length.CompareTo(other.TextBytes.Length);
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class BEncodedNumber : BEncodedValue
    {
        public long Number { get; private set; }

        public BEncodedNumber(long value)
        {
            Number = value;
        }

        internal override void Encode(Stream stream)
        {
            Write(stream, "i" + Number + "e");
        }
    }

    /// <summary>
    /// This stub only offers adding and enumerating, whereas MonoTorrent's BEncodedList is a full
    /// IList&lt;BEncodedValue&gt; with Count, indexing, insertion and removal.
    /// </summary>
    public class BEncodedList : BEncodedValue, IEnumerable<BEncodedValue>
    {
        readonly List<BEncodedValue> items = new List<BEncodedValue>();

        public void Add(BEncodedValue item)
        {
            items.Add(item);
        }

        internal override void Encode(Stream stream)
        {
            Write(stream, "l");
            foreach (var item in items)
            {
                item.Encode(stream);
            }
            Write(stream, "e");
        }

        public IEnumerator<BEncodedValue> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// This stub only offers the indexer, Add, ContainsKey and enumeration, whereas MonoTorrent's
    /// BEncodedDictionary is a full IDictionary with Count, Remove, TryGetValue, Keys and Values.
    /// Here a missing key read through the indexer throws KeyNotFoundException from the
    /// SortedDictionary.
    /// </summary>
    public class BEncodedDictionary : BEncodedValue, IEnumerable<KeyValuePair<BEncodedString, BEncodedValue>>
    {
        readonly SortedDictionary<BEncodedString, BEncodedValue> items = new SortedDictionary<BEncodedString, BEncodedValue>();

        public BEncodedValue this[BEncodedString key]
        {
            get { return items[key]; }
            set { items[key] = value; }
        }

        public void Add(BEncodedString key, BEncodedValue value)
        {
            items.Add(key, value);
        }

        public bool ContainsKey(BEncodedString key)
        {
            return items.ContainsKey(key);
        }

        internal override void Encode(Stream stream)
        {
            Write(stream, "d");
            foreach (var item in items)
            {
                item.Key.Encode(stream);
                item.Value.Encode(stream);
            }
            Write(stream, "e");
        }

        public IEnumerator<KeyValuePair<BEncodedString, BEncodedValue>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
