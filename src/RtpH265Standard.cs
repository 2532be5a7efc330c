using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using LogLib;
using CommonLib;

namespace RTPLib
{
    /// <summary>
    /// Packs one H.265 video frame into RTP packets with a 12-byte header. Each unit is sent alone,
    /// bundled into an aggregation packet, or cut into fragmentation units.
    /// </summary>
    public class RtpH265Standard
    {
        private static readonly int nPayloadHeaderSize = 2;
        private static readonly int nFuHeaderSize = 1;
        private static readonly int nFuPayloadSize = 1400;
        private static readonly int nNalUnitLengthSize = 2;
        private static readonly int nRtpHeaderSize = 12;

        /// <summary>
        /// Returns the packets of one frame in send order. nSeqNum comes in as the first sequence
        /// number to use and goes back out as the next unused one, so calls for consecutive frames
        /// continue the numbering.
        /// </summary>
        public static List<byte[]> GetH265(MediaObj MedObj, ref ushort nSeqNum)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();

            List<H265NALUnit> nalus = GetNalUnitList(frame);
            List<H265NALUnit> AggregationList = new List<H265NALUnit>();

            RTP_STANDARD_HEADER rtpHeader = new RTP_STANDARD_HEADER();
            // Read as one 16-bit value, 0x6280 gives 0x80 in the first byte and 0x62 in the
            // second, which is version 2 with payload type 98. The marker bit in the second byte
            // starts cleared.
            rtpHeader.nRTPHead = 0x6280;
            rtpHeader.nSeqNumber = nSeqNum;
            // The frame timestamp is multiplied by 90 to get the 90 kHz video clock, so a
            // timestamp of 40 becomes 3600. All packets of the frame share this value.
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;

            foreach (H265NALUnit nal in nalus)
            {
                // Key-frame units never join an aggregation. The small units collected before one
                // are sent first, so units leave in frame order.
                switch (nal.TYPE)
                {
                    case H265_NAL_UNIT_TYPE.NAL_IDR_W_RADL:
                    case H265_NAL_UNIT_TYPE.NAL_IDR_N_LP:
                        if (AggregationList.Count > 0) MakeAggregationRtpPkt(ref MediaList, frame, AggregationList, ref rtpHeader);
                        AggregationList.Clear();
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
                switch (nal.TYPE)
                {
                    case H265_NAL_UNIT_TYPE.NAL_IDR_W_RADL:
                    case H265_NAL_UNIT_TYPE.NAL_IDR_N_LP:
                        break;

                    default:
                        // A unit of exactly 1400 bytes takes the fragmentation path here, while a
                        // key-frame unit of exactly 1400 is sent whole.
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

            // The marker bit is set only on the last packet of the frame. Byte 1 of the serialized
            // header holds the marker and the payload type.
            if (MediaList.Count > 0)
            {
                MediaList[MediaList.Count - 1][1] |= 0x80;
            }

            // The header copy advances the sequence number after each packet, so this hands the
            // next free number back to the caller.
            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }

            
        /// <summary>
        /// Finds 00 00 01 start codes and records each unit from its first header byte. A unit's
        /// End is the byte before the next start code, and the last unit runs to the end of the
        /// frame. A start code with a type above 40 does not split the data, so its bytes stay with
        /// the unit before it. If no start code is found, the list is empty and no packet is made.
        /// </summary>
        private static List<H265NALUnit> GetNalUnitList(VideoFrame frame)
        {
            List<H265NALUnit> nalus = new List<H265NALUnit>();
            // The loop stops 4 bytes early so that i + 4, the second header byte, stays inside the
            // frame.
            for (uint i = 0; i < frame.nLength - 4; i++)
            {
                if (frame.m_btFrame[i] == 0x00 && frame.m_btFrame[i + 1] == 0x00 && frame.m_btFrame[i + 2] == 0x01)
                {
                    // The unit type is bits 1 to 6 of the first header byte.
                    byte type = (byte)(((frame.m_btFrame[i + 3]) & 0x7e) >> 1);
                    if (type >= 0 && type <= 40)
                    {
                        byte[] header = new byte[2];
                        header[0] = frame.m_btFrame[i + 3];
                        header[1] = frame.m_btFrame[i + 4];

                        if (nalus.Count == 0)
                            nalus.Add(new H265NALUnit(i + 3, 0, (H265_NAL_UNIT_TYPE)type, header));
                        else
                        {
                            // The end of the previous unit is set to the start-code position minus
                            // 1. With a 4-byte start code, its leading zero stays on the end of
                            // the previous unit.
                            nalus[nalus.Count - 1].End = i - 1;
                            nalus.Add(new H265NALUnit(i + 3, 0, (H265_NAL_UNIT_TYPE)type, header));
                        }
                    }
                }
            }
            if (nalus.Count > 0) nalus[nalus.Count - 1].End = (uint)(frame.nLength - 1);

            return nalus;
        }

        /// <summary>
        /// Payload is the unit as it is, header included, placed right after the RTP header.
        /// </summary>
        private static void MakeSingleRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, H265NALUnit nal, ref RTP_STANDARD_HEADER rtpHeader)
        {
            byte[] MediaStream = new byte[nRtpHeaderSize + nal.Length];

            Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, MediaStream, nRtpHeaderSize, (int)nal.Length);
            RtpHeaderCopy(ref rtpHeader, ref MediaStream);
            MediaList.Add(MediaStream);
        }

        /// <summary>
        /// First groups consecutive units so each group's data stays within 1400 bytes. Each
        /// dictionary entry maps the group index to the cumulative count of units through that
        /// group and the group's data size. The second loop turns each group into one packet.
        /// </summary>
        private static void MakeAggregationRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, List<H265NALUnit> NalUnitList, ref RTP_STANDARD_HEADER rtpHeader)
        {
            uint nalSize = 0;           // 해당 NAL Unit에 사용된 NAL Unit 개수
            uint rtpNalStart = 0;       // RTP Packet에 들어갈 NAL Unit 시작 index, 예, RTP pkt1에 0 ~ 2 번째 NAL unit가 들어간다면, rtpNalStart는 0, nalSize는 3
            uint rtpArrayLength = 0;    // RTP Packet에 들어갈 NAL Unit Data (NAL Unit 크기 포함)의 합한 크기
            Dictionary<uint, KeyValuePair<uint, uint>> AggregationIndexList = new Dictionary<uint, KeyValuePair<uint, uint>>();
            foreach (var nal in NalUnitList)
            {
                // The 2-byte length field before each unit is not counted in this limit, so a
                // packet's payload can go over 1400 by two bytes per unit.
                if (rtpArrayLength + nal.Length > nFuPayloadSize)
                {
                    // Each closing group records the running count of units, which becomes the
                    // exclusive end index when the packet is written.
                    AggregationIndexList.Add(rtpNalStart, new KeyValuePair<uint, uint>(nalSize, rtpArrayLength));
                    rtpArrayLength = 0;
                    rtpNalStart += 1;
                }
                rtpArrayLength += nal.Length;
                nalSize += 1;
            }
            // The last group is emitted when it is at most 1400 bytes. Otherwise it is only
            // logged, and its units produce no packet.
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
                //1. RTP Packet을 저장할 배열을 할당 (RTP Header 12Byte + RTP Payload Header 2 +
                //   NAL Unit 길이(2Byte * NAL Unit 개수) + NAL Unit Length)
                uint start = end;
                KeyValuePair<uint, uint> value = data.Value;
                end = value.Key;
                // An aggregation packet carries at least two units, so a group of one goes alone.
                if (end - start == 1)
                {
                    MakeSingleRtpPkt(ref MediaList, frame, NalUnitList[(int)start], ref rtpHeader);
                    continue;
                }

                // For example, two units of 300 and 500 bytes give 12 + 2 + 2*2 + 800 = 818 bytes.
                byte[] MediaStream = new byte[nRtpHeaderSize + nPayloadHeaderSize + (nNalUnitLengthSize * (end - start)) + value.Value];
                byte[] NalUnitHeader = new byte[nPayloadHeaderSize];
                byte[] NalUnitLength = new byte[nNalUnitLengthSize];

                int mediaIndex = 0;

                Array.Clear(NalUnitHeader, 0, nPayloadHeaderSize);
                Array.Clear(NalUnitLength, 0, nNalUnitLengthSize);
                // Copy Data to MediaStream Buffer
                // 1. RTP 타입 지정 (payload type, 13Bbit Double)
                NalUnitHeader[0] = 0;
                // This sets payload header type 48, which marks an aggregation packet. Layer id 0
                // and TID 1 are written in the second byte.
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

                    // The header is written after the last unit, so each aggregation packet uses
                    // exactly one sequence number.
                    if (i == end - 1)
                    {
                        RtpHeaderCopy(ref rtpHeader, ref MediaStream);
                        MediaList.Add(MediaStream);
                    }
                }
            }
        }

        /// <summary>
        /// Splits one unit into fragmentation units of 1400 bytes each. The original 2-byte unit
        /// header is not sent; its type moves into the FU header.
        /// </summary>
        private static void MakeFragmentationRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, H265NALUnit nal, ref RTP_STANDARD_HEADER rtpHeader)
        {
            // This assumes the unit is longer than 2 bytes. Otherwise the unsigned subtraction
            // wraps around.
            uint remainSize = nal.Length - 2; //Nal Unit Type을 제외한 크기
            uint start = nal.StartNALUnitData;
            bool bStartbit = true;

            byte[] NalUnitHeader = new byte[nPayloadHeaderSize];
            byte[] rtpFuHeader = new byte[nFuHeaderSize];
            Array.Clear(rtpFuHeader, 0, nFuHeaderSize);
            Array.Copy(nal.NalUnitHeader, NalUnitHeader, nPayloadHeaderSize);

            // This keeps the forbidden bit and sets type 49 (0x62 is 49 << 1), the
            // fragmentation-unit type. The second byte is kept from the original header.
            NalUnitHeader[0] = (byte)(NalUnitHeader[0] & 128);  // & 1000 0000
            NalUnitHeader[0] += 0x62;

            // The low six bits carry the original unit type. The start and end flags are the top
            // two bits.
            rtpFuHeader[0] = (byte)(nal.TYPE);

            while (true)
            {
                // For example, a remainder of 3000 is sent as 1400 + 1400 + 200. A remainder of
                // exactly 1400 sends a full fragment and then one with no data.
                if (remainSize < nFuPayloadSize)
                {
                    if (bStartbit)
                    {
                        // When the whole unit fits in one fragment, it is sent alone, as one FU
                        // may not have both the start and end bits set.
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
                        // Middle fragments have both the start and end bits cleared.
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
        /// Serializes the struct through unmanaged memory into the first 12 bytes, then swaps the
        /// sequence number (offset 2) and timestamp (offset 4) to network byte order. The sequence
        /// number then advances and wraps at 65535, so every call uses one number.
        /// </summary>
        private static void RtpHeaderCopy(ref RTP_STANDARD_HEADER rtpHeader, ref byte[] src)
        {
            byte[] bHeader = new byte[nRtpHeaderSize];
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER)));
            Marshal.StructureToPtr(rtpHeader, ptr, false);
            Marshal.Copy(ptr, bHeader, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(ptr);

            Buffer.BlockCopy(bHeader, 0, src, 0, nRtpHeaderSize);
            RtpUtil.ConvertEndian(ref src, 2, 2);
            RtpUtil.ConvertEndian(ref src, 4, 4);

            rtpHeader.nSeqNumber = (ushort)(rtpHeader.nSeqNumber + 1);
        }
    }
}
