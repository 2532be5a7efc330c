/*
 * Turns the first H.264 frame of a MediaObj into a list of RTP packets, each with a 28-byte header
 * that includes a record-time and timezone extension. GetH264 and GetH264_2 share the header setup
 * and packetizing loop and differ only in how NAL units are found: GetNalUnitList scans the whole
 * frame, while GetNalUnitList2 stops early. Each NAL unit is sent either whole by MakeSpsRtpPkt or
 * as FU-A fragments by MakeSliceRtpPkt. Every packet passes through RtpHeaderCopy, which writes
 * the shared header struct, swaps fields to network order and advances the sequence number, so
 * numbering follows the order in which packets are added.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using CommonLib;

namespace RTPLib
{
    public class RtpH264StandardRectime
    {
        /// <summary>
        /// This is the 12-byte fixed RTP header plus the 16-byte extension, and it is reserved at
        /// the start of every packet.
        /// </summary>
        private static readonly Int32 nRtpHeaderSize = 28;
        private static readonly Int32 nFuIndicatorSize = 2;
        /// <summary>
        /// Payload bytes in each full FU-A fragment. With the 28 header bytes and 2 FU bytes, a
        /// full fragment packet is 1430 bytes.
        /// </summary>
        private static readonly Int32 nFuPayloadSize = 1400;

        public static List<byte[]> GetH264(MediaObj MedObj, ref UInt16 nSeqNum, UInt32 rectime, Int16 timezone)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();
            // A frame with no recognised start code gives no units, so no packets are made and
            // nSeqNum comes back unchanged.
            List<NALUnit> nalUnits = GetNalUnitList(frame);
            RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader;
            int cnt = 0;

            rtpHeader = new RTP_STANDARD_HEADER_EX_REC_TIME();
            rtpHeader.nRTPHead = 0x6290;	// Payload Type: 98
            rtpHeader.nSeqNumber = nSeqNum;
            // Uses 90 ticks per frame timestamp unit, so a frame timestamp of 40 gives 3600. Every
            // packet of the frame shares this value.
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            // Unlike the G.711 packers, the SSRC here is the media ID with no offset added.
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;
            rtpHeader.bExtProfile = new byte[2];
            rtpHeader.bExtProfile[0] = 0x4D;
            rtpHeader.bExtProfile[1] = 0x47;
            rtpHeader.nExtLength = 0x0300;
            rtpHeader.nRecTime = rectime + RTP_DEF_VALUE.NTP_VALUE; 
            rtpHeader.padding1 = 0;
            rtpHeader.padding2 = 0;
            rtpHeader.timezone = timezone;

            foreach (NALUnit item in nalUnits)
            {
                // A unit whose type matches none of these cases produces no packet. SPS and PPS
                // units always go out whole, whatever their size.
                switch (item.TYPE)
                {
                    case NAL_TYPE.SPS_1 :
                    case NAL_TYPE.SPS:
                        MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.PPS_1 :
                    case NAL_TYPE.PPS:
                        MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.I_SLICE_2:
                    case NAL_TYPE.I_SLICE_1:
                    case NAL_TYPE.I_SLICE:
                        MakeSliceRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.P_SLICE_2 :
                    case NAL_TYPE.P_SLICE_1:
                    case NAL_TYPE.P_SLICE:
                        // cnt counts P-slice units only. The first one may be fragmented, but
                        // later ones are sent whole even when larger than a fragment.
                        if (cnt == 0)
                            MakeSliceRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        else
                            MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        cnt += 1;
                        break;
                }
            }

            // 마지막 패킷 Makret Bit는 1로 변경
            if (MediaList.Count != 0)
                MediaList[MediaList.Count - 1][1] = 0xE2;

            // The 0xE2 written into byte 1 above is payload type 98 (0x62) with the marker bit
            // added. The counter was advanced once per packet, so 5 packets starting at 100 return
            // 105.
            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }
		
		/// <summary>
		/// Same as GetH264, but with the shorter NAL scan.
		/// </summary>
		public static List<byte[]> GetH264_2(MediaObj MedObj, ref UInt16 nSeqNum, UInt32 rectime, Int16 timezone)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();
            // This is the only difference from GetH264. Because of GetNalUnitList2, a frame not
            // marked I_FRAME gives at most one unit.
            List<NALUnit> nalUnits = GetNalUnitList2(frame);
            RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader;
            int cnt = 0;

            rtpHeader = new RTP_STANDARD_HEADER_EX_REC_TIME();
            rtpHeader.nRTPHead = 0x6290;	// Payload Type: 98
            rtpHeader.nSeqNumber = nSeqNum;
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;
            rtpHeader.bExtProfile = new byte[2];
            rtpHeader.bExtProfile[0] = 0x4D;
            rtpHeader.bExtProfile[1] = 0x47;
            rtpHeader.nExtLength = 0x0300;
            rtpHeader.nRecTime = rectime + RTP_DEF_VALUE.NTP_VALUE; 
            rtpHeader.padding1 = 0;
            rtpHeader.padding2 = 0;
            rtpHeader.timezone = timezone;

            foreach (NALUnit item in nalUnits)
            {
                switch (item.TYPE)
                {
                    case NAL_TYPE.SPS_1 :
                    case NAL_TYPE.SPS:
                        MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.PPS_1 :
                    case NAL_TYPE.PPS:
                        MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.I_SLICE_2:
                    case NAL_TYPE.I_SLICE_1:
                    case NAL_TYPE.I_SLICE:
                        MakeSliceRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        break;
                    case NAL_TYPE.P_SLICE_2 :
                    case NAL_TYPE.P_SLICE_1:
                    case NAL_TYPE.P_SLICE:
                        if (cnt == 0)
                            MakeSliceRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        else
                            MakeSpsRtpPkt(ref MediaList, frame, item, ref rtpHeader);
                        cnt += 1;
                        break;
                }
            }

            // 마지막 패킷 Makret Bit는 1로 변경
            if (MediaList.Count != 0)
                MediaList[MediaList.Count - 1][1] = 0xE2;

            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }

        /// <summary>
        /// Splits a frame into NAL units by finding 00 00 01 start codes followed by one of the
        /// listed header bytes. Start points just past the start code, at the NAL header byte. End
        /// is inclusive and includes any leading zero of the next unit's 4-byte start code. A frame
        /// with no unit found gives an empty list.
        /// </summary>
        private static List<NALUnit> GetNalUnitList(VideoFrame frame)
        {
            List<NALUnit> nalUnits = new List<NALUnit>();

            // Stopping 4 bytes before nLength keeps i + 3 inside the frame when the byte after a
            // start code is read.
            for (uint i = 0; i < frame.nLength - 4; ++i)
            {
                if (frame.m_btFrame[i].Equals(0x00) && frame.m_btFrame[i + 1].Equals(0x00)
                    && frame.m_btFrame[i + 2].Equals(0x01))
                {
                    // Only these header bytes open a new unit. A start code followed by any other
                    // byte stays inside the current unit as payload.
                    if (frame.m_btFrame[i + 3].Equals(0x67) || frame.m_btFrame[i + 3].Equals(0x68)
                        || frame.m_btFrame[i + 3].Equals(0x27) || frame.m_btFrame[i + 3].Equals(0x28)
                        || frame.m_btFrame[i + 3].Equals(0x65) || frame.m_btFrame[i + 3].Equals(0x45)
                        || frame.m_btFrame[i + 3].Equals(0x25) || frame.m_btFrame[i + 3].Equals(0x61)
                        || frame.m_btFrame[i + 3].Equals(0x41) || frame.m_btFrame[i + 3].Equals(0x21))
                    {
                        if (nalUnits.Count == 0)
                        {
                            nalUnits.Add(new NALUnit(i + 3, 0, (NAL_TYPE)frame.m_btFrame[i + 3]));
                        }
                        else
                        {
                            // Closes the previous unit one byte before the new start code. For
                            // example, a start code found at i = 50 gives End = 49.
                            nalUnits[nalUnits.Count - 1].End = i - 1;
                            nalUnits.Add(new NALUnit(i + 3, 0, (NAL_TYPE)frame.m_btFrame[i + 3]));
                        }
                    }
                }
            }

            // The last unit found runs to the final byte of the frame. Its End stayed 0 until this
            // point.
            if (nalUnits.Count > 0) nalUnits[nalUnits.Count - 1].End = (UInt32)(frame.nLength - 1);
            return nalUnits;
        }
			
		/// <summary>
		/// Runs the same scan as GetNalUnitList but with two early exits. Any start code not
		/// reached stays inside the unit before it.
		/// </summary>
		private static List<NALUnit> GetNalUnitList2(VideoFrame frame)
        {
            List<NALUnit> nalUnits = new List<NALUnit>();

            for (uint i = 0; i < frame.nLength - 4; ++i)
            {
                if (frame.m_btFrame[i].Equals(0x00) && frame.m_btFrame[i + 1].Equals(0x00)
                    && frame.m_btFrame[i + 2].Equals(0x01))
                {
                    if (frame.m_btFrame[i + 3].Equals(0x67) || frame.m_btFrame[i + 3].Equals(0x68)
                        || frame.m_btFrame[i + 3].Equals(0x27) || frame.m_btFrame[i + 3].Equals(0x28)
                        || frame.m_btFrame[i + 3].Equals(0x65) || frame.m_btFrame[i + 3].Equals(0x45)
                        || frame.m_btFrame[i + 3].Equals(0x25) || frame.m_btFrame[i + 3].Equals(0x61)
                        || frame.m_btFrame[i + 3].Equals(0x41) || frame.m_btFrame[i + 3].Equals(0x21))
                    {
                        if (nalUnits.Count == 0)
                        {
                            nalUnits.Add(new NALUnit(i + 3, 0, (NAL_TYPE)frame.m_btFrame[i + 3]));

                            // Any frame not marked I_FRAME stops at its first unit, which then
                            // runs to the end of the frame.
                            if(frame.m_nFrameType != FRAME_TYPE.I_FRAME)
                                break;
                        }
                        else
                        {
                            nalUnits[nalUnits.Count - 1].End = i - 1;
                            nalUnits.Add(new NALUnit(i + 3, 0, (NAL_TYPE)frame.m_btFrame[i + 3]));
                        }
                    }
                }

                // The check comes after position i is handled, so only start codes beginning at
                // positions 0 to 121 are found. The last unit found in that range spans the rest
                // of the frame.
                if (i > 120)
                    break;
            }


            if (nalUnits.Count > 0) nalUnits[nalUnits.Count - 1].End = (UInt32)(frame.nLength - 1);

            return nalUnits;
        }

        /// <summary>
        /// Builds a single-NAL-unit packet: the header, then Length bytes from Start with the NAL
        /// header byte included. It is used for SPS, PPS, later P slices and slices too short to
        /// fragment.
        /// </summary>
        private static void MakeSpsRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, NALUnit nal, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader)
        {
            byte[] nalPkt = new byte[nRtpHeaderSize + nal.Length];

            RtpHeaderCopy(ref rtpHeader, ref nalPkt);
            Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, nalPkt, nRtpHeaderSize, (int)nal.Length);

            MediaList.Add(nalPkt);
        }

        /// <summary>
        /// FU-A fragmentation. The original NAL header byte is not copied. Its NRI bits go into the
        /// FU indicator (type 28), and its type goes into the FU header. The payload starts one
        /// byte after the header. For example, a 3001-byte NAL carries 3000 payload bytes, giving
        /// two 1400-byte fragments and a 200-byte last one. A NAL that fits in one fragment is sent
        /// whole, as one FU may not carry both the start and end bits.
        /// </summary>
        private static void MakeSliceRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, NALUnit nal, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader)
        {
            // The payload skips the NAL header byte, because its bits are carried in the two FU
            // bytes instead.
            UInt32 remainPayloadLength = nal.Length - 1;
            UInt32 pos = nal.Start + 1;
            bool bStart = true;
            byte[] fuIndicator = new byte[2];

            // Full 1400-byte fragments are cut while at least that much remains. A payload under
            // 1400 never enters the loop, so bStart stays true.
            while (remainPayloadLength >= nFuPayloadSize)
            {
                byte[] nalPkt = new byte[nRtpHeaderSize + nFuIndicatorSize + nFuPayloadSize];

                if (bStart == true)
                {
                    // fuIndicator[0] keeps the F and NRI bits and sets type 28, and fuIndicator[1]
                    // keeps the NAL type and sets the start bit. For a header byte 0x65, this
                    // gives 0x7C and 0x85.
                    fuIndicator[0] = (byte)((frame.m_btFrame[nal.Start] & 0xE0) | 28);
                    fuIndicator[1] = (byte)((frame.m_btFrame[nal.Start] & 0x1F) | 128);
                    bStart = false;
                }
                else
                {
                    // Middle fragments set neither the start nor the end bit, for example 0x05 for
                    // a 0x65 unit.
                    fuIndicator[0] = (byte)((frame.m_btFrame[nal.Start] & 0xE0) | 28);
                    fuIndicator[1] = (byte)(frame.m_btFrame[nal.Start] & 0x1F);
                }

                Buffer.BlockCopy(fuIndicator, 0, nalPkt, nRtpHeaderSize, nFuIndicatorSize);
                Buffer.BlockCopy(frame.m_btFrame, (int)pos, nalPkt, nRtpHeaderSize + nFuIndicatorSize, nFuPayloadSize);
                // Each fragment gets its own sequence number from RtpHeaderCopy but shares the
                // frame's timestamp.
                RtpHeaderCopy(ref rtpHeader, ref nalPkt);

                MediaList.Add(nalPkt);
                remainPayloadLength -= (UInt32)nFuPayloadSize;
                pos += (UInt32)nFuPayloadSize;
            }

            // If bStart is still true, no fragment was cut, so the whole unit goes out as one
            // packet instead.
            if (bStart == true)
            {
                MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                return;
            }
            else
            {
                fuIndicator[0] = (byte)((frame.m_btFrame[nal.Start] & 0xE0) | 28);
                // The last fragment sets the end bit, for example 0x45 for a 0x65 unit.
                fuIndicator[1] = (byte)((frame.m_btFrame[nal.Start] & 0x1F) | 64);
            }

            // The last fragment holds the remaining payload, which is under 1400 bytes.
            byte[] lastPkt = new byte[nRtpHeaderSize + nFuIndicatorSize + remainPayloadLength];
            Buffer.BlockCopy(fuIndicator, 0, lastPkt, nRtpHeaderSize, nFuIndicatorSize);
            Buffer.BlockCopy(frame.m_btFrame, (int)pos, lastPkt,
                nRtpHeaderSize + nFuIndicatorSize, (int)remainPayloadLength);

            RtpHeaderCopy(ref rtpHeader, ref lastPkt);
            MediaList.Add(lastPkt);
        }


        /// <summary>
        /// Copies the struct's memory image into bytes 0 to 27 of src, then swaps the sequence
        /// number, timestamp, record time and timezone to network byte order. The increment leaves
        /// the caller's struct holding the number for the next packet.
        /// </summary>
        private static void RtpHeaderCopy(ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader, ref byte[] src)
        {
            byte[] btRtpHeader = new byte[nRtpHeaderSize];
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER_EX_REC_TIME)));
            Marshal.StructureToPtr(rtpHeader, ptr, false);
            Marshal.Copy(ptr, btRtpHeader, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(ptr);

            Buffer.BlockCopy(btRtpHeader, 0, src, 0, nRtpHeaderSize);
            RtpUtil.ConvertEndian(ref src, 2, 2);   // Sequence Number
            RtpUtil.ConvertEndian(ref src, 4, 4);   // Timestamp
            RtpUtil.ConvertEndian(ref src, 16, 4);   // RecTime
            RtpUtil.ConvertEndian(ref src, 26, 2);  // timezone
            rtpHeader.nSeqNumber++;
        }
    }
}
