/*
 * Packs one H.265 video frame into RTP packets that have a 28-byte header, with a 12-byte
 * extension holding a record time and a timezone. GetH265 splits the frame at start codes with
 * GetNalUnitList. It then sends each unit alone, in a shared aggregation packet, or as fragments,
 * and sets the marker on the last packet. All packet builders share one header struct by ref.
 * RtpHeaderCopy stamps that header onto each packet and then increments the sequence number, so
 * packets get consecutive numbers in list order. The caller passes in the running sequence number
 * and gets the next one back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using LogLib;
using CommonLib;

namespace RTPLib
{
    public class RtpH265StandardRectime
    {
        private static readonly int nPayloadHeaderSize = 2;
        private static readonly int nFuHeaderSize = 1;
        /// <summary>
        /// Largest payload slice per fragment, and the byte budget for unit data in one aggregation
        /// packet; the 2-byte length fields and the payload header are not counted against it.
        /// </summary>
        private static readonly int nFuPayloadSize = 1400;
        private static readonly int nNalUnitLengthSize = 2;
        /// <summary>
        /// 12 fixed bytes, 4 bytes of extension profile and length, then 3 words of extension data:
        /// 12 + 4 + 12 = 28.
        /// </summary>
        private static readonly int nRtpHeaderSize = 28;

        /// <summary>
        /// Only the first frame in m_lstFrame is used. On return nSeqNum holds the number after the
        /// last packet, e.g. 100 in with five packets out gives 105, wrapping past 65535 to 0.
        /// </summary>
        public static List<byte[]> GetH265(MediaObj MedObj, ref ushort nSeqNum, uint rectime, short timezone)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();

            List<H265NALUnit> nalus = GetNalUnitList(frame);
            List<H265NALUnit> AggregationList = new List<H265NALUnit>();

            RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader = new RTP_STANDARD_HEADER_EX_REC_TIME();
            // RtpHeaderCopy leaves offset 0 unswapped, so on a little-endian host this goes out as
            // 0x90 0x62: RTP version 2 with the extension bit set, then payload type 98 with the
            // marker clear.
            rtpHeader.nRTPHead = 0x6290;
            rtpHeader.nSeqNumber = nSeqNum;
            // Scaled by 90, e.g. a frame time of 40 gives 3600.
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;

            rtpHeader.bExtProfile = new byte[2];
            rtpHeader.bExtProfile[0] = 0x4d;
            rtpHeader.bExtProfile[1] = 0x47;
            // Offset 14 is not swapped either, so 0x0300 goes out as 00 03 on a little-endian
            // host: three 32-bit words of extension data, which matches the 28-byte header size.
            rtpHeader.nExtLength = 0x0300;
            // RtpHeaderCopy passes offsets 16 and 26, where the record time and the timezone sit,
            // to ConvertEndian.
            rtpHeader.nRecTime = rectime + RTP_DEF_VALUE.NTP_VALUE;
            rtpHeader.padding1 = 0;
            rtpHeader.padding2 = 0;
            rtpHeader.timezone = timezone;
            

            foreach (H265NALUnit nal in nalus)
            {
                // IDR units never join an aggregation. Small units gathered before one are sent
                // first, so units leave in frame order.
                switch (nal.TYPE)
                {
                    case H265_NAL_UNIT_TYPE.NAL_IDR_W_RADL:
                    case H265_NAL_UNIT_TYPE.NAL_IDR_N_LP:
                        if (AggregationList.Count > 0) MakeAggregationRtpPkt(ref MediaList, frame, AggregationList, ref rtpHeader);
                        AggregationList.Clear();
                        // An IDR unit of 1400 bytes or less goes as one packet; above that it is
                        // fragmented.
                        if (nal.Length > nFuPayloadSize)
                        {
                            MakeFragmentationRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        }
                        else
                        {
                            MakeSingleRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        }

                        break;
                }
                // Second pass over the same unit: IDR units were already sent above, so only other
                // types are handled here.
                switch (nal.TYPE)
                {
                    case H265_NAL_UNIT_TYPE.NAL_IDR_W_RADL:
                    case H265_NAL_UNIT_TYPE.NAL_IDR_N_LP:
                        break;

                    default:
                        // Units under 1400 bytes wait for a shared packet. Units of 1400 or more
                        // flush the pending group first and are then fragmented.
                        if (nal.Length < nFuPayloadSize) //Aggregation Packet
                        {
                            AggregationList.Add(nal);
                        }
                        else //Fragmentation Packet
                        {
                            if (AggregationList.Count > 0) //if AggregationList has data, then make Aggregation packet
                            {
                                MakeAggregationRtpPkt(ref MediaList, frame, AggregationList, ref rtpHeader);
                                AggregationList.Clear();
                            }

                            MakeFragmentationRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        }

                        break;
                }
            }

            if (AggregationList.Count > 0) //if AggregationList has data, then make Aggregation packet
            {
                MakeAggregationRtpPkt(ref MediaList, frame, AggregationList, ref rtpHeader);
                AggregationList.Clear();
            }

            if (MediaList.Count > 0)
            {
                // The top bit of byte 1 is the RTP marker; only the frame's last packet gets it.
                MediaList[MediaList.Count - 1][1] |= 0x80;
            }

            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }

            
        /// <summary>
        /// A type above 40 does not start a new unit, so its bytes stay with the unit before it.
        /// With no start code at all, the list is empty and no packet is made.
        /// </summary>
        private static List<H265NALUnit> GetNalUnitList(VideoFrame frame)
        {
            List<H265NALUnit> nalus = new List<H265NALUnit>();
            // Stops four bytes short of the end so the two header bytes at i+3 and i+4 are always
            // inside the frame. Bytes before the first start code belong to no unit.
            for (uint i = 0; i < frame.nLength - 4; i++)
            {
                if (frame.m_btFrame[i] == 0x00 && frame.m_btFrame[i + 1] == 0x00 && frame.m_btFrame[i + 2] == 0x01)
                {
                    // The H.265 unit type is bits 1 to 6 of the first header byte, e.g. 0x40 gives
                    // (0x40 & 0x7E) >> 1 = 32.
                    byte type = (byte)(((frame.m_btFrame[i + 3]) & 0x7e) >> 1);
                    if (type >= 0 && type <= 40)
                    {
                        byte[] header = new byte[2];
                        header[0] = frame.m_btFrame[i + 3];
                        header[1] = frame.m_btFrame[i + 4];

                        // Start points at the first header byte, just after the three start-code
                        // bytes; End is filled in when the next unit is found.
                        if (nalus.Count == 0)
                            nalus.Add(new H265NALUnit(i + 3, 0, (H265_NAL_UNIT_TYPE)type, header));
                        else
                        {
                            // The previous unit ends just before the 00 00 01, so the leading zero
                            // of a four-byte start code 00 00 00 01 stays at the tail of that
                            // unit.
                            nalus[nalus.Count - 1].End = i - 1;
                            nalus.Add(new H265NALUnit(i + 3, 0, (H265_NAL_UNIT_TYPE)type, header));
                        }
                    }
                }
            }
            // The last unit runs to the final byte of the frame.
            if (nalus.Count > 0) nalus[nalus.Count - 1].End = (uint)(frame.nLength - 1);

            return nalus;
        }

        private static void MakeSingleRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, H265NALUnit nal, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader)

        {
            // The unit is copied whole from Start, its own two header bytes included, so no
            // payload header is added.
            byte[] MediaStream = new byte[nRtpHeaderSize + nal.Length];
            Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, MediaStream, nRtpHeaderSize, (int)nal.Length);
            RtpHeaderCopy(ref rtpHeader, ref MediaStream);
            MediaList.Add(MediaStream);
        }

        private static void MakeAggregationRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, List<H265NALUnit> NalUnitList, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader)
        {
            uint nalSize = 0;           // 해당 NAL Unit에 사용된 NAL Unit 개수
            uint rtpNalStart = 0;       // RTP Packet에 들어갈 NAL Unit 시작 index, 예, RTP pkt1에 0 ~ 2 번째 NAL unit가 들어간다면, rtpNalStart는 0, nalSize는 3
            uint rtpArrayLength = 0;    // RTP Packet에 들어갈 NAL Unit Data (NAL Unit 크기 포함)의 합한 크기
            Dictionary<uint, KeyValuePair<uint, uint>> AggregationIndexList = new Dictionary<uint, KeyValuePair<uint, uint>>();
            // Splits the units, in order, into groups whose unit bytes total at most 1400. Each
            // group is keyed by its position and stores the cumulative index one past its last
            // unit, plus its byte total. E.g. lengths 600, 600, 500, 300 give groups (end 2, 1200)
            // and (end 4, 800).
            foreach (var nal in NalUnitList)
            {
                if (rtpArrayLength + nal.Length > nFuPayloadSize)
                {
                    AggregationIndexList.Add(rtpNalStart, new KeyValuePair<uint, uint>(nalSize, rtpArrayLength));
                    rtpArrayLength = 0;
                    rtpNalStart += 1;
                }
                rtpArrayLength += nal.Length;
                nalSize += 1;
            }
            // If the last group is over 1400 bytes, it is only logged and its units are not sent.
            if (rtpArrayLength <= nFuPayloadSize) //data[key]의 size가 nFuPayloadSize(1400) 이하라면
            {
                AggregationIndexList.Add(rtpNalStart, new KeyValuePair<uint, uint>(nalSize, rtpArrayLength));
                rtpNalStart += 1;
            }
            else
            {
                LogManager.OutputDebugString(string.Format("[ERROR] RTPLib.RtpH265Standard.MakeAggregationRtpPkt : Packet Size[{0}] > {1}", rtpArrayLength, nFuPayloadSize));
            }

            uint end = 0;
            foreach (var data in AggregationIndexList)
            {
                //1. RTP Packet을 저장할 배열을 할당 (RTP Header 28Byte + RTP Payload Header 2 +
                //   NAL Unit 길이(2Byte * NAL Unit 개수) + NAL Unit Length)
                uint start = end;
                // Each group starts where the one before it ended, so start to end - 1 are its
                // unit indices; this takes the groups in the order they were added.
                KeyValuePair<uint, uint> value = data.Value;
                end = value.Key;
                // An aggregation packet carries at least two units, so a group of one goes alone.
                if (end - start == 1)
                {
                    MakeSingleRtpPkt(ref MediaList, frame, NalUnitList[(int)start], ref rtpHeader);
                    continue;
                }

                // For the example group of units 0 and 1: 28 + 2 + 2*2 + 1200 = 1234 bytes.
                byte[] MediaStream = new byte[nRtpHeaderSize + nPayloadHeaderSize + (nNalUnitLengthSize * (end - start)) + value.Value];
                byte[] NalUnitHeader = new byte[nPayloadHeaderSize];
                byte[] NalUnitLength = new byte[nNalUnitLengthSize];

                int mediaIndex = 0;

                Array.Clear(NalUnitHeader, 0, nPayloadHeaderSize);
                Array.Clear(NalUnitLength, 0, nNalUnitLengthSize);
                // Copy Data to MediaStream Buffer
                // 1. RTP 타입 지정 (payload type, 13Bbit Double)
                NalUnitHeader[0] = 0;
                // Payload header 0x60 0x01 is H.265 unit type 48, the aggregation packet type,
                // with layer 0 and temporal id 1.
                NalUnitHeader[0] += 0x60;   // aggregation Packet
                NalUnitHeader[1] = 0x01;    // aild double type

                Buffer.BlockCopy(NalUnitHeader, 0, MediaStream, nRtpHeaderSize, nPayloadHeaderSize);
                mediaIndex = nRtpHeaderSize + nPayloadHeaderSize;

                //2. NAL Unit Data 복사
                for (uint i = start; i < end; i++)
                {
                    H265NALUnit nal = NalUnitList[(int)i];

                    //2.1 NAL Unit Length 작성 (2Bytes)
                    NalUnitLength[0] = (byte)((nal.Length & 0xFF00) >> 8);
                    NalUnitLength[1] = (byte)(nal.Length & 0x00FF);
                    Buffer.BlockCopy(NalUnitLength, 0, MediaStream, mediaIndex, nNalUnitLengthSize);
                    mediaIndex += nNalUnitLengthSize;

                    //2.2 NAL Unit Data 작성
                    Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, MediaStream, mediaIndex, (int)nal.Length);
                    mediaIndex += (int)nal.Length;

                    // The header is stamped only once the last unit is in, so one sequence number
                    // is spent per packet.
                    if (i == end - 1)
                    {
                        RtpHeaderCopy(ref rtpHeader, ref MediaStream);
                        MediaList.Add(MediaStream);
                    }
                }
            }
        }

        private static void MakeFragmentationRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, H265NALUnit nal, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader)
        {
            // Fragments carry the unit's data from StartNALUnitData on. The unit's two header
            // bytes are replaced by the payload header and FU header built below.
            uint remainSize = nal.Length - 2; //Nal Unit Type을 제외한 크기
            uint start = nal.StartNALUnitData;
            bool bStartbit = true;

            byte[] NalUnitHeader = new byte[nPayloadHeaderSize];
            byte[] rtpFuHeader = new byte[nFuHeaderSize];
            Array.Clear(rtpFuHeader, 0, nFuHeaderSize);
            Array.Copy(nal.NalUnitHeader, NalUnitHeader, nPayloadHeaderSize);

            // Keeps the forbidden bit of the original header and sets type 49 (0x62 = 49 << 1),
            // the fragmentation unit type; the second byte is kept from the unit.
            NalUnitHeader[0] = (byte)(NalUnitHeader[0] & 128);  // & 1000 0000
            NalUnitHeader[0] += 0x62;

            // The FU header's low six bits carry the real type, at most 40 here, which leaves room
            // for the start (0x80) and end (0x40) bits.
            rtpFuHeader[0] = (byte)(nal.TYPE);

            while (true)
            {
                // E.g. 3000 bytes after the header: 1400 with the start bit, 1400 with neither
                // bit, then the last 200 with the end bit, three packets in all.
                if (remainSize < nFuPayloadSize)
                {
                    if (bStartbit)
                    {
                        // A unit that fits in one fragment is sent alone, as one FU may not have
                        // both the start and end bits set.
                        MakeSingleRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    }
                    else
                    {
                        rtpFuHeader[0] &= 0x7F;  //Reset Start Bit, 0111 1111
                        rtpFuHeader[0] |= 0x40; //Set End Bit, 0100 0000
                    }
                    byte[] MediaStream = new byte[nRtpHeaderSize + nPayloadHeaderSize + nFuHeaderSize + remainSize];
                    Buffer.BlockCopy(NalUnitHeader, 0, MediaStream, nRtpHeaderSize, nPayloadHeaderSize);
                    Buffer.BlockCopy(rtpFuHeader, 0, MediaStream, nRtpHeaderSize + nPayloadHeaderSize, nFuHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, (int)start, MediaStream, nRtpHeaderSize + nPayloadHeaderSize + nFuHeaderSize, (int)remainSize);
                    RtpHeaderCopy(ref rtpHeader, ref MediaStream);
                    MediaList.Add(MediaStream);
                    break;
                }
                else
                {
                    byte[] MediaStream = new byte[nRtpHeaderSize + nPayloadHeaderSize + nFuHeaderSize + nFuPayloadSize];
                    if (bStartbit)
                    {
                        rtpFuHeader[0] |= 0x80; //1000 0000, Start Bit Set
                        rtpFuHeader[0] &= 0xBF;  //Reset End Bit, 1011 1111
                        bStartbit = false;
                    }
                    else
                    {
                        // Clears both the start and end bits for a middle fragment.
                        rtpFuHeader[0] &= 0x3F;  //Reset Start Bit, 0011 1111
                    }

                    Buffer.BlockCopy(NalUnitHeader, 0, MediaStream, nRtpHeaderSize, nPayloadHeaderSize);
                    Buffer.BlockCopy(rtpFuHeader, 0, MediaStream, nRtpHeaderSize + nPayloadHeaderSize, nFuHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, (int)start, MediaStream, nRtpHeaderSize + nPayloadHeaderSize + nFuHeaderSize, nFuPayloadSize);
                    RtpHeaderCopy(ref rtpHeader, ref MediaStream);
                    MediaList.Add(MediaStream);

                    remainSize -= (uint)nFuPayloadSize;
                    start += (uint)nFuPayloadSize;
                }
            }
        }

        /// <summary>
        /// Marshals the struct to unmanaged memory, frees that memory after copying out its first
        /// 28 bytes, and puts those bytes at the front of the packet. Only the sequence number
        /// (offset 2), timestamp (4), record time (16) and timezone (26) are passed to
        /// ConvertEndian; the other fields go out as laid out.
        /// </summary>
        private static void RtpHeaderCopy(ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader, ref byte[] src)
        {
            byte[] bHeader = new byte[nRtpHeaderSize];
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER_EX_REC_TIME)));
            Marshal.StructureToPtr(rtpHeader, ptr, false);
            Marshal.Copy(ptr, bHeader, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(ptr);

            Buffer.BlockCopy(bHeader, 0, src, 0, nRtpHeaderSize);
            RtpUtil.ConvertEndian(ref src, 2, 2);
            RtpUtil.ConvertEndian(ref src, 4, 4);
            RtpUtil.ConvertEndian(ref src, 16, 4);
            RtpUtil.ConvertEndian(ref src, 26, 2);
            
            // Incremented after every packet; the ushort cast wraps 65535 to 0.
            rtpHeader.nSeqNumber = (ushort)(rtpHeader.nSeqNumber + 1);
        }

    }
}
