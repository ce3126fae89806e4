/*
 * A growable byte buffer: Core is the backing array and Count is how many of its bytes are in use,
 * so Core can be longer than the data. Length moves Count and zero-fills any bytes it newly
 * exposes. Append grows capacity by at least doubling. Bytes trims Core to Count, and readers,
 * file writes and hex text cover only the used bytes. The loaders return null instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace GALMEDOR.Misc
{
    public class GALMEDORData
    {
        public enum DataAllocationStyle
        {
            Length,
            Capacity
        }

        private byte[] Core;
        private int Count;

        public GALMEDORData(int size, DataAllocationStyle style)
        {
            // A negative size becomes 0. Length style uses all size bytes (zeros); Capacity style
            // reserves them with Length 0.
            Core = new byte[Math.Max(size, 0)];
            Count = style == DataAllocationStyle.Length ? Core.Length : 0;
        }

        private GALMEDORData(byte[] bytes)
        {
            // Keeps the caller's array itself, with no copy.
            Core = bytes;
            Count = bytes.Length;
        }

        public int Length
        {
            get
            {
                return Count;
            }
            set
            {
                // Negative values are ignored. Shrinking only lowers Count, which leaves the old
                // bytes in Core behind the end.
                if (value < 0)
                {
                    return;
                }

                if (value > Core.Length)
                {
                    // Zeroes the stale tail left by an earlier shrink before resizing, so it
                    // cannot reappear as data.
                    Array.Clear(Core, Count, Core.Length - Count);
                    Array.Resize(ref Core, value);
                }
                else if (value > Count)
                {
                    // Example: Count 10 in 16, set to 4 and then to 8, zeroes bytes 4 to 7.
                    Array.Clear(Core, Count, value - Count);
                }

                Count = value;
            }
        }

        // The live array, exactly Length long: the room kept for appends is let go the first time it is asked for.
        public byte[] Bytes
        {
            get
            {
                if (Core.Length != Count)
                {
                    Array.Resize(ref Core, Count);
                }

                return Core;
            }
        }

        public void Append(GALMEDORData data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            if (Count + data.Length > Core.Length)
            {
                // Example: Count 10 in capacity 16, appending 10 gives max(20, 32), so the new
                // capacity is 32.
                Array.Resize(ref Core, Math.Max(Count + data.Length, Core.Length * 2));
            }

            Buffer.BlockCopy(data.Core, 0, Core, Count, data.Length);
            Count += data.Length;
        }

        public GALMEDORData SubdataWithRange(GALMEDORRange range)
        {
            // The sum is taken as ulong so it cannot overflow. Example: Count 100, Location 90,
            // Length 20 gives 110 > 100, so null.
            if ((ulong)range.Location + range.Length > (ulong)Count)
            {
                return null;
            }

            var subdata = new GALMEDORData((int)range.Length, DataAllocationStyle.Length);

            Buffer.BlockCopy(Core, (int)range.Location, subdata.Core, 0, (int)range.Length);

            return subdata;
        }

        public BinaryReader Reader
        {
            get
            {
                return new BinaryReader(new MemoryStream(Core, 0, Count, false));
            }
        }

        public BinaryWriter Writer
        {
            get
            {
                // The stream cannot grow, so writes may only overwrite the existing Length bytes.
                return new BinaryWriter(new MemoryStream(Bytes, 0, Count, true));
            }
        }

        public static GALMEDORData DataWithContentsOfFile(string path)
        {
            try
            {
                return new GALMEDORData(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static GALMEDORData DataWithContentsOfURL(Uri url)
        {
            if (url == null)
            {
                return null;
            }

            // file: URIs are read from disk; any other scheme is downloaded with WebClient.
            if (url.IsFile)
            {
                return DataWithContentsOfFile(url.LocalPath);
            }

            try
            {
                using (var client = new WebClient())
                {
                    return new GALMEDORData(client.DownloadData(url));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool WriteToFile(string path)
        {
            try
            {
                // Creates the file or truncates an existing one; any exception returns false.
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    file.Write(Core, 0, Count);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            // Two lowercase hex digits per used byte, so empty data gives "".
            var hex = new StringBuilder(Count * 2);

            for (var i = 0; i < Count; i++)
            {
                hex.Append(Core[i].ToString("x2"));
            }

            return hex.ToString();
        }
    }
}
