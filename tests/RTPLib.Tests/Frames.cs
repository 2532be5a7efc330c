using System.Collections.Generic;
using System.Linq;

using CommonLib;
using Xunit;

namespace RTPLib.Tests
{
    /// <summary>
    /// Builds frames from bytes and reads packets back as a receiver would.
    /// </summary>
    static class Frames
    {
        public const uint RecTime = 1700000000;
        public const short Zone = -300;

        public static MediaObj Media(MEDIA_FRAME frame)
        {
            MediaObj media = new MediaObj { m_nMediaID = 7 };
            media.m_lstFrame.Add(frame);
            return media;
        }

        public static MediaObj Video(byte[] data, FRAME_TYPE type = FRAME_TYPE.IFRAME)
        {
            return Media(new VideoFrame { m_btFrame = data, m_nTimeStamp = 40, m_nFrameType = type });
        }

        /// <summary>
        /// A unit of the given length that starts with its header bytes; no byte of it is 0 or 0xFF.
        /// </summary>
        public static byte[] Unit(int length, params byte[] header)
        {
            byte[] unit = Enumerable.Range(0, length).Select(i => (byte)(1 + i % 250)).ToArray();
            header.CopyTo(unit, 0);
            return unit;
        }

        public static byte[] AnnexB(params byte[][] units)
        {
            return units.SelectMany(u => new byte[] { 0, 0, 1 }.Concat(u)).ToArray();
        }

        public static int Seq(byte[] p) { return p[2] << 8 | p[3]; }

        public static uint BigEndian32(byte[] p, int at)
        {
            return (uint)(p[at] << 24 | p[at + 1] << 16 | p[at + 2] << 8 | p[at + 3]);
        }

        /// <summary>
        /// Each packet: version 2, the given payload type, sequence numbers from firstSeq on, the
        /// timestamp, and the marker on the last packet only.
        /// </summary>
        public static void AssertRtpHeaders(List<byte[]> packets, int payloadType, int firstSeq, uint timeStamp)
        {
            for (int n = 0; n < packets.Count; n++)
            {
                Assert.Equal(0x80, packets[n][0] & 0xC0);
                Assert.Equal((n == packets.Count - 1 ? 0x80 : 0) | payloadType, packets[n][1]);
                Assert.Equal((firstSeq + n) & 0xFFFF, Seq(packets[n]));
                Assert.Equal(timeStamp, BigEndian32(packets[n], 4));
            }
        }

        /// <summary>
        /// The 28-byte header: extension bit, profile "MG", 3 words, rec time as NTP seconds and
        /// the time zone, both in network order.
        /// </summary>
        public static void AssertRecTimeExtension(List<byte[]> packets)
        {
            foreach (byte[] p in packets)
            {
                Assert.Equal(0x90, p[0]);
                Assert.Equal(new byte[] { 0x4D, 0x47, 0, 3 }, p[12..16]);
                Assert.Equal(RecTime + 2208988800u, BigEndian32(p, 16));
                Assert.Equal(Zone, (short)(p[26] << 8 | p[27]));
            }
        }

        /// <summary>
        /// Joins H.264 FU-A packets back into the NAL unit; start bit on the first only, end bit on
        /// the last only.
        /// </summary>
        public static byte[] JoinFuA(List<byte[]> packets, int headerSize)
        {
            List<byte> nal = new List<byte>();
            for (int n = 0; n < packets.Count; n++)
            {
                byte indicator = packets[n][headerSize], fu = packets[n][headerSize + 1];
                Assert.Equal(28, indicator & 0x1F);
                Assert.Equal(n == 0 ? 0x80 : 0, fu & 0x80);
                Assert.Equal(n == packets.Count - 1 ? 0x40 : 0, fu & 0x40);
                if (n == 0) nal.Add((byte)(indicator & 0xE0 | fu & 0x1F));
                nal.AddRange(packets[n][(headerSize + 2)..]);
            }
            return nal.ToArray();
        }

        /// <summary>
        /// Reads H.265 packets back into their units: aggregation packets (type 48) split, and
        /// fragmentation units (type 49) joined, with start and end bits checked.
        /// </summary>
        public static List<byte[]> H265Units(List<byte[]> packets, int headerSize)
        {
            List<byte[]> units = new List<byte[]>();
            List<byte> fragmented = null;
            foreach (byte[] p in packets)
            {
                byte[] payload = p[headerSize..];
                int type = (payload[0] >> 1) & 0x3F;
                if (type == 48)
                {
                    for (int at = 2; at < payload.Length; at += 2 + (payload[at] << 8 | payload[at + 1]))
                        units.Add(payload[(at + 2)..(at + 2 + (payload[at] << 8 | payload[at + 1]))]);
                }
                else if (type == 49)
                {
                    byte fu = payload[2];
                    Assert.Equal(fragmented == null, (fu & 0x80) != 0);
                    if (fragmented == null)
                        fragmented = new List<byte> { (byte)(payload[0] & 0x81 | (fu & 0x3F) << 1), payload[1] };
                    fragmented.AddRange(payload[3..]);
                    if ((fu & 0x40) != 0)
                    {
                        units.Add(fragmented.ToArray());
                        fragmented = null;
                    }
                }
                else
                    units.Add(payload);
            }
            Assert.Null(fragmented);
            return units;
        }

        public static readonly byte[] Luma = Enumerable.Range(2, 64).Select(i => (byte)i).ToArray();
        public static readonly byte[] Chroma = Enumerable.Range(100, 64).Select(i => (byte)i).ToArray();

        /// <summary>
        /// A baseline JPEG: SOI, the two tables in one DQT segment or in two, SOF0 with three
        /// components, an optional DRI, SOS and the scan bytes, after an optional prefix.
        /// </summary>
        public static byte[] Jpeg(int width, int height, byte lumaSampling, int scanLength, int restart = 0, bool oneDqt = false, int prefix = 0)
        {
            List<byte> jpeg = Enumerable.Repeat((byte)0x20, prefix).ToList();
            jpeg.AddRange(new byte[] { 0xFF, 0xD8 });
            if (oneDqt)
                jpeg.AddRange(new byte[] { 0xFF, 0xDB, 0, 132, 0 }.Concat(Luma).Append((byte)1).Concat(Chroma));
            else
                jpeg.AddRange(new byte[] { 0xFF, 0xDB, 0, 67, 0 }.Concat(Luma).Concat(new byte[] { 0xFF, 0xDB, 0, 67, 1 }).Concat(Chroma));
            jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width,
                3, 1, lumaSampling, 0, 2, 0x11, 1, 3, 0x11, 1 });
            if (restart != 0)
                jpeg.AddRange(new byte[] { 0xFF, 0xDD, 0, 4, (byte)(restart >> 8), (byte)restart });
            jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0, 2, 0x11, 3, 0x11, 0, 0x3F, 0 });
            jpeg.AddRange(Unit(scanLength));
            return jpeg.ToArray();
        }

        /// <summary>
        /// Reads RTP/JPEG packets back: the main header of each (fragment offsets that follow on,
        /// the same type, Q and size), the restart header when the type has one, the 132-byte
        /// table block in the first packet, and the scan data joined.
        /// </summary>
        public static (byte[] main, byte[] restart, byte[] tables, byte[] scan) ReadJpeg(List<byte[]> packets, int headerSize)
        {
            byte[] main = packets[0][headerSize..(headerSize + 8)];
            bool hasRestart = main[4] >= 64;
            byte[] restart = hasRestart ? packets[0][(headerSize + 8)..(headerSize + 12)] : null;
            int tablesAt = headerSize + (hasRestart ? 12 : 8);
            byte[] tables = packets[0][tablesAt..(tablesAt + 132)];
            List<byte> scan = new List<byte>();
            for (int n = 0; n < packets.Count; n++)
            {
                byte[] p = packets[n];
                Assert.Equal(scan.Count, p[headerSize + 1] << 16 | p[headerSize + 2] << 8 | p[headerSize + 3]);
                Assert.Equal(main[4..], p[(headerSize + 4)..(headerSize + 8)]);
                if (hasRestart) Assert.Equal(restart, p[(headerSize + 8)..(headerSize + 12)]);
                scan.AddRange(p[(tablesAt + (n == 0 ? 132 : 0))..]);
            }
            return (main, restart, tables, scan.ToArray());
        }
    }
}
