/*
 * Builds baseline JPEGs with Frames.Jpeg and checks that both MJPEG packetizers emit RTP/JPEG
 * payloads. Each packet starts with the 8-byte main header, followed by a restart header when a
 * DRI segment is present. The quantization tables appear once, in the first packet, and the scan
 * data is split across packets with running fragment offsets. A luma sampling that has no RTP/JPEG
 * type is expected to yield no packets.
 */
using System.Collections.Generic;
using System.Linq;

using CommonLib;
using Xunit;
using static RTPLib.Tests.Frames;

namespace RTPLib.Tests
{
    public class MJpegTests
    {
        /// <summary>
        /// The expected table block: MBZ 0, precision 0 and length 128, then the 64 luma and 64
        /// chroma bytes, 132 bytes in all.
        /// </summary>
        static readonly byte[] Tables = new byte[] { 0, 0, 0, 128 }.Concat(Luma).Concat(Chroma).ToArray();

        static List<byte[]> GetMJPEG(bool rectime, byte[] jpeg)
        {
            ushort seq = 0;
            MediaObj media = Video(jpeg);
            return rectime ? RtpMJpegStandardRectime.GetMJPEG(media, ref seq, RecTime, Zone) : RtpMJpegStandard.GetMJPEG(media, ref seq);
        }

        [Fact]
        public void GetMJPEG_sends_the_main_header_tables_and_scan_data()
        {
            byte[] jpeg = Jpeg(640, 480, 0x22, 3000);
            ushort seq = 9;
            List<byte[]> packets = RtpMJpegStandard.GetMJPEG(Video(jpeg), ref seq);

            // Packets are capped at 1414 bytes. The first carries 12 header, 8 main, 132 table and
            // 1262 scan bytes, and the second 8 main and 1394 scan bytes. The last carries the
            // remaining 344 scan bytes, so 12+8+344 = 364.
            Assert.Equal(new[] { 1414, 1414, 364 }, packets.Select(p => p.Length));
            Assert.Equal(12, seq);
            AssertRtpHeaders(packets, 26, 9, 40 * 90);
            Assert.Equal(0x80, packets[0][0]);
            var (main, _, tables, scan) = ReadJpeg(packets, 12);
            // Main header: type-specific 0, offset 0, type 1 for 0x22 luma sampling, Q 255, then
            // width and height in 8-pixel units, 640/8 = 80 and 480/8 = 60.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 255, 80, 60 }, main);
            Assert.Equal(Tables, tables);
            Assert.Equal(jpeg[^3000..], scan);
        }

        [Fact]
        public void Rectime_GetMJPEG_does_the_same_with_the_recording_time_extension()
        {
            byte[] jpeg = Jpeg(640, 480, 0x22, 3000);
            List<byte[]> packets = GetMJPEG(true, jpeg);

            // With the 28-byte header, the same 1414-byte cap leaves room for 1246 and then 1378
            // scan bytes. The last packet carries 376, so 28+8+376 = 412.
            Assert.Equal(new[] { 1414, 1414, 412 }, packets.Select(p => p.Length));
            AssertRtpHeaders(packets, 26, 0, 40 * 90);
            AssertRecTimeExtension(packets);
            var (main, _, tables, scan) = ReadJpeg(packets, 28);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 255, 80, 60 }, main);
            Assert.Equal(Tables, tables);
            Assert.Equal(jpeg[^3000..], scan);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_restart_interval_adds_64_to_the_type_and_the_restart_header_to_every_packet(bool rectime)
        {
            byte[] jpeg = Jpeg(320, 240, 0x21, 3000, restart: 0x0123);
            var (main, restart, tables, scan) = ReadJpeg(GetMJPEG(rectime, jpeg), rectime ? 28 : 12);

            // Luma sampling 0x21 gives type 0, plus 64 for the restart interval. The 320x240 size
            // gives 40 and 30.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 64, 255, 40, 30 }, main);
            // The restart interval 0x0123 from the DRI segment, then first and last bits both set
            // with count 0x3FFF, which is 0xFFFF in all.
            Assert.Equal(new byte[] { 0x01, 0x23, 0xFF, 0xFF }, restart);
            Assert.Equal(Tables, tables);
            Assert.Equal(jpeg[^3000..], scan);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void A_jpeg_smaller_than_one_packet_gives_one_packet(bool rectime, bool restart)
        {
            byte[] jpeg = Jpeg(48, 32, 0x22, 300, restart: restart ? 4 : 0);
            List<byte[]> packets = GetMJPEG(rectime, jpeg);

            Assert.Single(packets);
            // Even with the 4-byte restart header, the 300-byte scan fits in one packet.
            Assert.Equal(jpeg[^300..], ReadJpeg(packets, rectime ? 28 : 12).scan);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_jpeg_of_a_sampling_that_rtp_jpeg_has_no_type_for_gives_no_packet(bool rectime)
        {
            // Luma sampling 0x11 matches neither 0x21 (type 0) nor 0x22 (type 1), so nothing is
            // sent.
            Assert.Empty(GetMJPEG(rectime, Jpeg(640, 480, 0x11, 3000)));
        }

        [Fact]
        public void Tables_in_one_dqt_segment_and_a_prefix_before_soi_are_read()
        {
            // Both tables in a single DQT segment of length 132, plus 20 filler bytes before SOI,
            // must still give the same table block and main header.
            byte[] jpeg = Jpeg(640, 480, 0x22, 2000, oneDqt: true, prefix: 20);
            var (main, _, tables, scan) = ReadJpeg(GetMJPEG(false, jpeg), 12);

            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 255, 80, 60 }, main);
            Assert.Equal(Tables, tables);
            Assert.Equal(jpeg[^2000..], scan);
        }
    }
}
