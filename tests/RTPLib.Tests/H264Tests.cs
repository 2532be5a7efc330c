/*
 * Feeds Annex B H.264 frames through the standard, rectime and RTPH264 packetizers and reads the
 * packets back with the Frames helpers. Small units such as SPS and PPS are expected whole, one
 * per packet. Larger slices are expected as FU-A fragments carrying at most 1400 data bytes each,
 * and a frame holding only unlisted NAL headers is expected to give no packets. Sequence numbers
 * start from the ref counter and the advanced value comes back through it, wrapping past 65535.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommonLib;
using Xunit;
using static RTPLib.Tests.Frames;

namespace RTPLib.Tests
{
    public class H264Tests
    {
        /// <summary>
        /// The 3001-byte IDR is a 1-byte header plus 3000 data bytes, which FU-A splits into 1400,
        /// 1400 and 200.
        /// </summary>
        static readonly byte[] Sps = Unit(10, 0x67), Pps = Unit(4, 0x68), Idr = Unit(3001, 0x65);

        [Fact]
        public void GetH264_sends_parameter_sets_whole_and_the_slice_in_fragments()
        {
            ushort seq = 100;
            List<byte[]> packets = RtpH264Standard.GetH264(Video(AnnexB(Sps, Pps, Idr)), ref seq);

            // SPS, PPS and three fragments make five packets, so the counter moves from 100 to
            // 105.
            Assert.Equal(5, packets.Count);
            Assert.Equal(105, seq);
            // Payload type 98, and a timestamp of 40 ms at 90 ticks per millisecond, which is
            // 3600.
            AssertRtpHeaders(packets, 98, 100, 40 * 90);
            Assert.Equal(Sps, packets[0][12..]);
            Assert.Equal(Pps, packets[1][12..]);
            // Each fragment packet is 12 header bytes, 2 FU bytes and the data: 1414, 1414, and
            // 12+2+200 = 214.
            Assert.Equal(new[] { 1414, 1414, 214 }, packets.Skip(2).Select(p => p.Length));
            Assert.Equal(Idr, JoinFuA(packets.GetRange(2, 3), 12));
        }

        [Fact]
        public void GetH264_2_sends_a_p_frame_as_its_first_unit_up_to_the_frame_end()
        {
            byte[] frame = AnnexB(Unit(500, 0x41), Unit(500, 0x41));
            ushort seq = 0;
            List<byte[]> packets = RtpH264Standard.GetH264_2(Video(frame, FRAME_TYPE.PFRAME), ref seq);

            // Only one packet is expected. It holds everything after the first start code, the
            // second start code included, so its payload equals frame[3..].
            Assert.Single(packets);
            Assert.Equal(frame[3..], packets[0][12..]);
        }

        [Fact]
        public void GetH264_2_sends_the_other_parameter_set_headers()
        {
            byte[] sps = Unit(10, 0x27), pps = Unit(4, 0x28), slice = Unit(100, 0x25);
            MediaObj media = Video(AnnexB(sps, pps, slice));
            ushort seq = 0;

            // Both variants run on one counter. Their header sizes differ, so the header size is
            // taken as the first packet's length minus the SPS length: 12 for plain, 28 for
            // rectime.
            foreach (List<byte[]> packets in new[] { RtpH264Standard.GetH264_2(media, ref seq), RtpH264StandardRectime.GetH264_2(media, ref seq, RecTime, Zone) })
            {
                int header = packets[0].Length - sps.Length;
                Assert.Equal(3, packets.Count);
                Assert.Equal(sps, packets[0][header..]);
                Assert.Equal(pps, packets[1][header..]);
                Assert.Equal(slice, packets[2][header..]);
            }
        }

        [Fact]
        public void Rectime_calls_carry_the_recording_time_extension()
        {
            MediaObj media = Video(AnnexB(Sps, Pps, Idr));
            // Five packets starting at 65534 use 65534, 65535, 0, 1 and 2, leaving the counter at
            // 3. AssertRtpHeaders masks the expected numbers to 16 bits.
            ushort seq = 65534;

            List<byte[]> packets = RtpH264StandardRectime.GetH264(media, ref seq, RecTime, Zone);
            Assert.Equal(3, seq);
            AssertRtpHeaders(packets, 98, 65534, 40 * 90);
            AssertRecTimeExtension(packets);
            Assert.Equal(Sps, packets[0][28..]);
            Assert.Equal(Idr, JoinFuA(packets.GetRange(2, 3), 28));

            List<byte[]> packets2 = RtpH264StandardRectime.GetH264_2(media, ref seq, RecTime, Zone);
            // Skipping the first four bytes drops version, marker, payload type and sequence, so
            // for this frame GetH264_2 must match GetH264 in every other byte.
            Assert.Equal(packets.Select(p => p[4..]), packets2.Select(p => p[4..]));
            AssertRecTimeExtension(packets2);
        }

        [Fact]
        public void Start_codes_of_three_and_four_bytes_and_later_p_slices_whole()
        {
            byte[] first = Unit(100, 0x41), second = Unit(50, 0x41);
            // A four-byte start code comes before the first slice and a three-byte one before the
            // second. Both P slices must come out whole, with no start code bytes left in them.
            byte[] frame = new byte[] { 0, 0, 0, 1 }.Concat(first).Concat(AnnexB(second)).ToArray();
            ushort seq = 0;
            List<byte[]> packets = RtpH264Standard.GetH264(Video(frame, FRAME_TYPE.PFRAME), ref seq);

            Assert.Equal(2, packets.Count);
            Assert.Equal(first, packets[0][12..]);
            Assert.Equal(second, packets[1][12..]);
        }

        [Fact]
        public void A_frame_with_no_listed_unit_gives_no_packet()
        {
            // Header 0x01 is not a NAL_TYPE value, so every packetizer is expected to return an
            // empty list.
            MediaObj media = Video(new byte[] { 0, 0, 0, 1 }.Concat(Unit(500, 0x01)).ToArray());
            ushort seq = 0;

            Assert.Empty(RtpH264Standard.GetH264(media, ref seq));
            Assert.Empty(RtpH264Standard.GetH264_2(media, ref seq));
            Assert.Empty(RtpH264StandardRectime.GetH264(media, ref seq, RecTime, Zone));
            Assert.Empty(RtpH264StandardRectime.GetH264_2(media, ref seq, RecTime, Zone));
            Assert.Empty(RTPH264.GetH264(media));
        }

        [Fact]
        public void A_slice_of_exactly_1400_payload_bytes_ends_with_an_empty_end_fragment()
        {
            // 1401 bytes is a 1-byte header plus exactly 1400 data bytes. This gives one full
            // fragment and then a 14-byte packet, 12+2, that carries only the end bit.
            byte[] slice = Unit(1401, 0x65);
            ushort seq = 0;
            List<byte[]> packets = RtpH264Standard.GetH264(Video(AnnexB(slice)), ref seq);

            Assert.Equal(new[] { 1414, 14 }, packets.Select(p => p.Length));
            Assert.Equal(slice, JoinFuA(packets, 12));
        }

        [Fact]
        public void RTPH264_writes_the_32_byte_header_and_fragments_with_start_and_end_bits()
        {
            DateTime recTime = new DateTime(2024, 5, 6, 7, 8, 9);
            // Unix seconds of the recording time, computed with the same formula as
            // CommUtil.ConvertSystemTimeToLocalTimeT.
            uint timeT = (uint)(recTime - DateTime.UnixEpoch).TotalSeconds;
            byte[] frame = new[] { Sps, Pps, Idr }.SelectMany(u => new byte[] { 0, 0, 0, 1 }.Concat(u)).ToArray();
            MediaObj media = Media(new VideoFrame { m_btFrame = frame, m_nWidth = 640, m_nHeight = 480, m_nCodecType = 3, m_tRecTime = recTime });
            List<byte[]> packets = RTPH264.GetH264(media);

            Assert.Equal(5, packets.Count);
            for (int n = 0; n < packets.Count; n++)
            {
                byte[] p = packets[n];
                // 0x90 sets version 2 and the extension bit. Byte 1 is payload type 98 (0x62),
                // with the 0x80 marker added on the last of the five packets to give 0xE2.
                Assert.Equal(new byte[] { 0x90, (byte)(n == 4 ? 0xE2 : 0x62) }, p[0..2]);
                Assert.Equal((Seq(packets[0]) + n) & 0xFFFF, Seq(p));
                // Extension profile bytes and a length of 4 words. The timestamp and the words at
                // 16 to 28 are read in host order: recording time, width, height, codec type, then
                // recording time again.
                Assert.Equal(new byte[] { 0x59, 0x4A, 0, 4 }, p[12..16]);
                Assert.Equal(new uint[] { timeT, 640, 480, 3, timeT }, new[] { 4, 16, 20, 24, 28 }.Select(at => BitConverter.ToUInt32(p, at)));
            }
            // Payload starts after 32 header bytes: 12 fixed, 4 extension header and 16 extension
            // data.
            Assert.Equal(Sps, packets[0][32..]);
            Assert.Equal(Idr, JoinFuA(packets.GetRange(2, 3), 32));
        }

        [Fact]
        public void RTPH264_sends_a_p_slice_of_header_0x41_that_fits_in_one_packet_whole()
        {
            byte[] slice = Unit(200, 0x41);
            List<byte[]> packets = RTPH264.GetH264(Media(new VideoFrame { m_btFrame = new byte[] { 0, 0, 0, 1 }.Concat(slice).ToArray() }));

            // A 200-byte slice fits in one packet, so it is sent unfragmented.
            Assert.Single(packets);
            Assert.Equal(slice, packets[0][32..]);
        }
    }
}
