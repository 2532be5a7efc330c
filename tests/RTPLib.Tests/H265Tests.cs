/*
 * Checks the H.265 packetizers by reading their packets back with H265Units. Parameter sets are
 * expected together in one aggregation packet (type 48), large units in fragmentation units (type
 * 49), and small units that have no neighbour to aggregate with are sent whole. The GetH265 helper
 * runs either variant from sequence 0, so each theory covers both header sizes.
 */
using System.Collections.Generic;
using System.Linq;

using CommonLib;
using Xunit;
using static RTPLib.Tests.Frames;

namespace RTPLib.Tests
{
    public class H265Tests
    {
        /// <summary>
        /// Two-byte H.265 headers: 0x40, 0x42 and 0x44 shift right by one to types 32, 33 and 34
        /// (VPS, SPS, PPS), and 0x26 gives 19, IDR_W_RADL.
        /// </summary>
        static readonly byte[] Vps = Unit(24, 0x40, 0x01), Sps = Unit(40, 0x42, 0x01), Pps = Unit(8, 0x44, 0x01);
        static readonly byte[] Idr = Unit(3000, 0x26, 0x01);

        static void AssertKeyFrame(List<byte[]> packets, int headerSize)
        {
            // VPS, SPS and PPS fill one aggregation packet and the 3000-byte IDR fills three
            // fragmentation packets, four packets in all.
            Assert.Equal(4, packets.Count);
            Assert.Equal(48, packets[0][headerSize] >> 1);
            Assert.All(packets.Skip(1), p => Assert.Equal(49, p[headerSize] >> 1));
            Assert.Equal(new[] { Vps, Sps, Pps, Idr }, H265Units(packets, headerSize));
        }

        [Fact]
        public void GetH265_sends_parameter_sets_aggregated_before_the_key_frame_fragments()
        {
            ushort seq = 7;
            List<byte[]> packets = RtpH265Standard.GetH265(Video(AnnexB(Vps, Sps, Pps, Idr)), ref seq);

            // Four packets move the counter from 7 to 11.
            Assert.Equal(11, seq);
            AssertRtpHeaders(packets, 98, 7, 40 * 90);
            Assert.Equal(0x80, packets[0][0]);
            AssertKeyFrame(packets, 12);
        }

        [Fact]
        public void Rectime_GetH265_does_the_same_with_the_recording_time_extension()
        {
            ushort seq = 7;
            List<byte[]> packets = RtpH265StandardRectime.GetH265(Video(AnnexB(Vps, Sps, Pps, Idr)), ref seq, RecTime, Zone);

            AssertRtpHeaders(packets, 98, 7, 40 * 90);
            AssertRecTimeExtension(packets);
            AssertKeyFrame(packets, 28);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Small_units_are_aggregated_up_to_1400_bytes_large_ones_fragmented_and_lone_ones_sent_whole_in_frame_order(bool rectime)
        {
            // The expected types 1, 49, 49, 48, 1 mean: the 100-byte unit goes whole before the
            // 2000-byte unit, the 2000-byte unit splits into two fragments, the two 700-byte units
            // share one aggregation packet, and the 1400-byte unit goes whole.
            byte[][] units = { Unit(100, 0x02, 0x01), Unit(2000, 0x02, 0x01), Unit(700, 0x02, 0x01), Unit(700, 0x02, 0x01), Unit(1400, 0x02, 0x01) };
            List<byte[]> packets = GetH265(rectime, Video(AnnexB(units)));
            int headerSize = rectime ? 28 : 12;

            Assert.Equal(new[] { 1, 49, 49, 48, 1 }, packets.Select(p => p[headerSize] >> 1));
            Assert.Equal(units, H265Units(packets, headerSize));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_frame_with_no_start_code_gives_no_packet(bool rectime)
        {
            // Without a 0 0 1 prefix no unit is found, so both variants must return an empty list.
            Assert.Empty(GetH265(rectime, Video(Unit(300, 0x02, 0x01))));
        }

        static List<byte[]> GetH265(bool rectime, MediaObj media)
        {
            ushort seq = 0;
            return rectime ? RtpH265StandardRectime.GetH265(media, ref seq, RecTime, Zone) : RtpH265Standard.GetH265(media, ref seq);
        }
    }
}
