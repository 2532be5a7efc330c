/*
 * Maps each format name to a lambda that calls one packetizer. Every lambda shares the seq counter
 * by reference, and the rectime ones also pass the current Unix seconds and the local UTC offset
 * in minutes. After checking the arguments, the program wraps the file bytes in a media object
 * with id 1. It then decodes each packet's fixed RTP header bytes for printing.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CommonLib;
using RTPLib;

// Reads FILE as one frame, hands it to the packetizer that FORMAT names and prints one line a packet.
ushort seq = 0;
// Whole seconds since 1970 in UTC, read once. Every rectime call in one run gets the same
// recording time.
uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
// Offset from UTC in minutes, for example -300 for five hours behind, narrowed to the short the
// rectime packetizers take.
short zone = (short)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
var formats = new Dictionary<string, Func<MediaObj, List<byte[]>>>
{
    ["h264"] = m => RtpH264Standard.GetH264(m, ref seq),
    ["h264-2"] = m => RtpH264Standard.GetH264_2(m, ref seq),
    ["h264-rectime"] = m => RtpH264StandardRectime.GetH264(m, ref seq, now, zone),
    ["h264-2-rectime"] = m => RtpH264StandardRectime.GetH264_2(m, ref seq, now, zone),
    ["rtph264"] = m => RTPH264.GetH264(m),
    ["h265"] = m => RtpH265Standard.GetH265(m, ref seq),
    ["h265-rectime"] = m => RtpH265StandardRectime.GetH265(m, ref seq, now, zone),
    ["mjpeg"] = m => RtpMJpegStandard.GetMJPEG(m, ref seq),
    ["mjpeg-rectime"] = m => RtpMJpegStandardRectime.GetMJPEG(m, ref seq, now, zone),
    ["g711"] = m => RtpG711Standard.GetG711(m, ref seq),
    ["g711-rectime"] = m => RtpG711StandardRectime.GetG711(m, ref seq, now, zone),
};

// If any of the three checks fails, the program lists the valid format names from the dictionary
// keys and exits with code 1.
if (args.Length != 2 || !formats.ContainsKey(args[0]) || !File.Exists(args[1]))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FORMAT FILE");
    Console.Error.WriteLine("FORMAT: " + string.Join(", ", formats.Keys));
    return 1;
}

byte[] data = File.ReadAllBytes(args[1]);
MediaObj media = new MediaObj { m_nMediaID = 1 };
// g711 formats get an AudioFrame. Every other format gets a VideoFrame marked as an I-frame with
// codec type 3, even for h265 and mjpeg, and its timestamp is left at 0.
if (args[0].StartsWith("g711"))
    media.m_lstFrame.Add(new AudioFrame { m_btFrame = data });
else
    media.m_lstFrame.Add(new VideoFrame { m_btFrame = data, m_nFrameType = FRAME_TYPE.IFRAME, m_nCodecType = 3, m_tRecTime = DateTime.Now });

// Byte 1 holds the marker in its top bit and the payload type in the low seven, and bytes 2 and 3
// are the big-endian sequence number. For example, byte 1 = 0xE2 prints marker 1 and payload type
// 98.
foreach (byte[] packet in formats[args[0]](media))
    Console.WriteLine("length {0}, seq {1}, marker {2}, payload type {3}",
        packet.Length, (packet[2] << 8) | packet[3], packet[1] >> 7, packet[1] & 0x7F);
return 0;
