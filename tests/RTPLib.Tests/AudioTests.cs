/*
 * Tests the G.711 packetizers, the map from audio codec type to decoder id, and the in-place byte
 * reversal helper. The G.711 test runs the plain call and then the rectime call on one sequence
 * counter, so the second packet must carry the number the first one left behind.
 */
using System.Collections.Generic;
using System.Linq;

using CommonLib;
using Xunit;
using static RTPLib.Tests.Frames;

namespace RTPLib.Tests
{
    public class AudioTests
    {
        static MediaObj Audio(byte[] data)
        {
            // The timestamp is 20 ms, which the assertions expect at 8 ticks per millisecond,
            // giving an RTP timestamp of 160.
            return Media(new AudioFrame { m_btFrame = data, m_nTimeStamp = 20 });
        }

        [Fact]
        public void GetG711_sends_the_frame_in_one_marked_packet()
        {
            byte[] data = Unit(160);
            ushort seq = 3;
            List<byte[]> packets = RtpG711Standard.GetG711(Audio(data), ref seq);

            Assert.Single(packets);
            // A single packet advances the counter by exactly one, from 3 to 4.
            Assert.Equal(4, seq);
            AssertRtpHeaders(packets, 0, 3, 20 * 8);
            // 0x80 is version 2 with no padding, extension or CSRC bits.
            Assert.Equal(0x80, packets[0][0]);
            // The SSRC is read with BitConverter, so in host byte order. It is expected to be the
            // media id 7 plus 1000.
            Assert.Equal(1007u, System.BitConverter.ToUInt32(packets[0], 8));
            Assert.Equal(data, packets[0][12..]);

            packets = RtpG711StandardRectime.GetG711(Audio(data), ref seq, RecTime, Zone);
            AssertRtpHeaders(packets, 0, 4, 20 * 8);
            AssertRecTimeExtension(packets);
            Assert.Equal(1007u, System.BitConverter.ToUInt32(packets[0], 8));
            // The 16-byte recording-time extension moves the payload from offset 12 to offset 28.
            Assert.Equal(data, packets[0][28..]);
        }

        [Fact]
        public void AudioCodecConv_maps_each_codec_type_to_its_decoder_id()
        {
            AudioTranscoder transcoder = new AudioTranscoder();
            var expected = new Dictionary<CODEC_TYPE, int>
            {
                [CODEC_TYPE.CDC_AUDIO_LINEAR8] = 0x1000, [CODEC_TYPE.CDC_AUDIO_G729] = 0x1000,
                [CODEC_TYPE.CDC_AUDIO_AAC_LATM] = 0x1001, [CODEC_TYPE.CDC_AUDIO_AAC] = 0x1002,
                [CODEC_TYPE.CDC_AUDIO_LINEAR16] = 0x1003, [CODEC_TYPE.CDC_AUDIO_MP3] = 0x1004,
                [CODEC_TYPE.CDC_AUDIO_G722] = 0x1005, [CODEC_TYPE.CDC_AUDIO_AMR_MB] = 0x1006,
                [CODEC_TYPE.CDC_AUDIO_AMR_NB] = 0x1006, [CODEC_TYPE.CDC_AUDIO_DVI4_8K] = 0x1007,
                [CODEC_TYPE.CDC_AUDIO_PCMA] = 0x1008, [CODEC_TYPE.CDC_AUDIO_PCMU] = 0x1009,
                [CODEC_TYPE.CDC_AUDIO_DVI4_16K] = 0x100A, [CODEC_TYPE.CDC_AUDIO_G726] = 0x100D,
                [(CODEC_TYPE)99] = 0,
            };

            // Keys and Values enumerate in the same order, so each codec's id is compared with its
            // own entry. The unlisted value 99 must map to 0, and some pairs, such as LINEAR8 and
            // G729, share an id.
            Assert.Equal(expected.Values, expected.Keys.Select(transcoder.AudioCodecConv));
        }

        [Fact]
        public void ConvertEndian_reverses_the_range_in_place()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6 };
            // This reverses the 4 bytes from index 1, giving 1,5,4,3,2,6. The one-byte call at
            // index 5 then leaves the array unchanged.
            RtpUtil.ConvertEndian(ref data, 1, 4);
            RtpUtil.ConvertEndian(ref data, 5, 1);

            Assert.Equal(new byte[] { 1, 5, 4, 3, 2, 6 }, data);
        }
    }
}
