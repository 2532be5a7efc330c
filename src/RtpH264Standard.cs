/*
 * Turns the first frame of a MediaObj into a list of H.264 RTP packets, one byte array per packet.
 * GetH264 and GetH264_2 first cut the frame into NAL units by scanning for three-byte start codes,
 * then pack each unit either whole as a single NAL packet or as FU-A fragments. The two entry
 * points share all packing code and differ only in which scanner they call. Both seed the header
 * from the caller's sequence number and let RtpHeaderCopy advance it once per packet. They set the
 * marker bit on the last packet and return the next unused number through the ref parameter, so
 * consecutive frames continue one sequence.
 */
using System;
using System.Collections.Generic;
using CommonLib;

namespace RTPLib
{
	/// <summary>
	/// Splits one H.264 frame into RTP packets. Parameter sets and later slices are sent as single
	/// NAL packets, and a first slice too long for one is fragmented into FU-A packets.
	/// </summary>
	public class RtpH264Standard
	{
		/// <summary>
		/// Fixed RTP header length with no CSRC entries; every packet built here places its payload
		/// right after these bytes.
		/// </summary>
		static readonly int nRtpHeaderSize = 12;                        // ▨▨▨▨ RTP Header
		/// <summary>
		/// Counts the FU indicator and the FU header together, both written just before each
		/// fragment's payload.
		/// </summary>
		static readonly int nFuIndicatorSize = 2;

        /// <summary>
        /// Payload bytes per FU-A fragment, so a full fragment packet is 12 + 2 + 1400 = 1414
        /// bytes.
        /// </summary>
        static readonly int nFuPayloadSize = 1400;

        public static List<Byte[]> GetH264(MediaObj MedObj, ref ushort nSeqNum)
        {
            // Only m_lstFrame[0] is packed, and the cast throws InvalidCastException if that entry
            // is not a VideoFrame.
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<Byte[]> MediaList = new List<byte[]>();
            List<NALUnit> nalUnits = GetNalUnitList(frame);
            RTP_STANDARD_HEADER rtpHeader = default(RTP_STANDARD_HEADER);
            // Worked value: 98 << 8 is 0x6200 and 2 << 6 is 0x80, giving 0x6280. Marshalled on a
            // little-endian host this becomes byte 0 = 0x80 (version 2, no padding, extension or
            // CSRC) and byte 1 = 0x62 (payload type 98, marker clear).
            rtpHeader.nRTPHead = (ushort)(((98 & 0x0000007F) << 8)
                 | ((2 & 0x00000003) << 6)
                 | ((0 & 0x00000001) << 5)
                 | ((0 & 0x00000001) << 4)
                 | ((0 & 0x0000000F)));
            rtpHeader.nSeqNumber = nSeqNum;
            // The frame timestamp is multiplied by 90, which matches the 90 kHz RTP video clock if
            // the input counts milliseconds; for example 40 becomes 3600.
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;
            // Counts P slices seen in this frame so only the first one takes the fragmenting path.
            int P_cnt = 0;

            foreach (var nal in nalUnits)
            {
                switch (nal.TYPE)
                {
                    case NAL_TYPE.SPS_1:
                    case NAL_TYPE.SPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.PPS_1:
                    case NAL_TYPE.PPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.I_SLICE_2:
                    case NAL_TYPE.I_SLICE_1:
                    case NAL_TYPE.I_SLICE:
                        MakeSliceRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.P_SLICE_2:
                    case NAL_TYPE.P_SLICE_1:
                    case NAL_TYPE.P_SLICE:
                        // The first P slice may be split into FU-A fragments, while every later P
                        // slice in the same frame goes out as one single NAL packet whatever its
                        // length.
                        if (P_cnt == 0) MakeSliceRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        else            MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        P_cnt++;
                        break;
                }
            }

            if (MediaList.Count != 0)
            {
                // Byte 1 of an RTP header holds the marker bit and payload type, so 0x80 | 98
                // flags this as the last packet of the frame.
                MediaList[MediaList.Count - 1][1] = (0x80 | 98);
            }

            // RtpHeaderCopy has already incremented past the last packet, so the caller gets the
            // number the next frame should start with.
            nSeqNum = rtpHeader.nSeqNumber;

            return MediaList;
        }
      

        /// <summary>
        /// Identical to GetH264 except that it uses GetNalUnitList2, which limits how far into the
        /// frame units are split.
        /// </summary>
        public static List<Byte[]> GetH264_2(MediaObj MedObj, ref ushort nSeqNum)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<Byte[]> MediaList = new List<byte[]>();
            List<NALUnit> nalUnits = GetNalUnitList2(frame);
            RTP_STANDARD_HEADER rtpHeader = default(RTP_STANDARD_HEADER);
            rtpHeader.nRTPHead = (ushort)(((98 & 0x0000007F) << 8)
                 | ((2 & 0x00000003) << 6)
                 | ((0 & 0x00000001) << 5)
                 | ((0 & 0x00000001) << 4)
                 | ((0 & 0x0000000F)));
            rtpHeader.nSeqNumber = nSeqNum;
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 90;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID;
            int P_cnt = 0;

            foreach (var nal in nalUnits)
            {
                switch (nal.TYPE)
                {
                    case NAL_TYPE.SPS_1:
                    case NAL_TYPE.SPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.PPS_1:
                    case NAL_TYPE.PPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.I_SLICE_2:
                    case NAL_TYPE.I_SLICE_1:
                    case NAL_TYPE.I_SLICE:
                        MakeSliceRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        break;
                    case NAL_TYPE.P_SLICE_2:
                    case NAL_TYPE.P_SLICE_1:
                    case NAL_TYPE.P_SLICE:
                        if (P_cnt == 0) MakeSliceRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        else MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
                        P_cnt++;
                        break;
                }
            }

            if (MediaList.Count != 0)
            {
                MediaList[MediaList.Count - 1][1] = (0x80 | 98);
            }

            nSeqNum = rtpHeader.nSeqNumber;

            return MediaList;
        }

		/// <summary>
		/// NAL Units을 리스트를 만든다.
		/// </summary>
		static List<NALUnit> GetNalUnitList(VideoFrame frame)
        {
            List<NALUnit> nalUnits = new List<NALUnit>();

            // Each 00 00 01 followed by one of the listed type bytes opens a unit whose Start is
            // that type byte at i + 3. The loop stops four bytes short of the end so reading i + 3
            // stays inside the frame.
            for (uint i = 0; i < frame.nLength - 4; i++)
            {

                if (frame.m_btFrame[i].Equals(0) &&
                    frame.m_btFrame[i + 1].Equals(0) &&
                    frame.m_btFrame[i + 2].Equals(1))
                {
                    if (frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.SPS) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.SPS_1) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.PPS) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.PPS_1) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE_1) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE_2) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE_1) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE_2))
                    {
                        if (nalUnits.Count == 0)
                        {
                            nalUnits.Add(new NALUnit(
                                (i + 3), 0, (NAL_TYPE)(frame.m_btFrame[i + 3])));
                        }
                        else
                        {
                            // The unit before the new start code is closed on the byte just before
                            // that code's first zero.
                            nalUnits[nalUnits.Count - 1].End = i - 1;
                            nalUnits.Add(new NALUnit(
                                (i + 3), 0, (NAL_TYPE)(frame.m_btFrame[i + 3])));
                        }
                    }
                }
            }

            // The last unit runs to the end of the frame. A frame with no recognised start code
            // gives an empty list, and no packet.
            if (nalUnits.Count > 0) nalUnits[nalUnits.Count - 1].End = (uint)(frame.nLength - 1);

            return nalUnits;
        }

        static List<NALUnit> GetNalUnitList2(VideoFrame frame)
        {
            List<NALUnit> nalUnits = new List<NALUnit>();

            for (uint i = 0; i < frame.nLength - 4; i++)
            {

                if (frame.m_btFrame[i].Equals(0) &&
                    frame.m_btFrame[i + 1].Equals(0) &&
                    frame.m_btFrame[i + 2].Equals(1))
                {
                    if (frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.SPS)     ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.SPS_1)   ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.PPS)     ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.PPS_1)   ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE_1) || 
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.I_SLICE_2) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE) || 
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE_1) ||
                        frame.m_btFrame[i + 3].Equals((byte)NAL_TYPE.P_SLICE_2))
                    {
                        if (nalUnits.Count == 0)
                        {
                            nalUnits.Add(new NALUnit(
                                (i + 3), 0, (NAL_TYPE)(frame.m_btFrame[i + 3])));
                            // For a frame that is not an I-frame the scan stops at its first unit,
                            // and that unit later runs to the end of the frame.
                            if (frame.m_nFrameType != FRAME_TYPE.IFRAME) break;
                        }
                        else
                        {
                            nalUnits[nalUnits.Count - 1].End = i - 1;
                            nalUnits.Add(new NALUnit(
                                (i + 3), 0, (NAL_TYPE)(frame.m_btFrame[i + 3])));
                        }
                    }
                }
                // Start codes are only looked for in roughly the first 120 bytes. Any slice
                // boundaries past that point stay inside the last unit, which extends to the end
                // of the frame.
                if (i > 120) break;
            }

            if (nalUnits.Count > 0) nalUnits[nalUnits.Count - 1].End = (uint)(frame.nLength - 1);

            return nalUnits;
        }

		/// <summary>
		/// SPS, PPS는 RTP Payload의 Nal unit type의 값과 RTP Payload가 되어 단독 패킷으로서 전송된다.
		/// </summary>
		static void MakeSpsRtpPkt(ref List<Byte[]> MediaList, VideoFrame frame, NALUnit nal, ref RTP_STANDARD_HEADER rtpHeader)
		{
			// The NAL is copied whole, header byte included, right after the RTP header, so the
			// packet is 12 + nal.Length bytes with no size limit applied.
			Byte[] data = new byte[nRtpHeaderSize + nal.Length];
			RtpHeaderCopy(ref rtpHeader, ref data);
			Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, data, nRtpHeaderSize, (int)nal.Length);
			MediaList.Add(data);
		}
		/// <summary>
		/// FU-A fragmentation. The NAL header byte is replaced by an indicator that keeps its NRI
		/// bits, and a FU header that carries the type with start (0x80) and end (0x40) flags. A
		/// NAL that fits in one fragment is sent whole, as one FU may not carry both flags.
		/// </summary>
		static void MakeSliceRtpPkt(ref List<Byte[]> MediaList, VideoFrame frame, NALUnit nal, ref RTP_STANDARD_HEADER rtpHeader)
        {
			// The NAL header byte is left out of the fragment payload because its bits are carried
			// in the FU indicator and FU header instead. Example: a 3001-byte NAL gives dataSize
			// 3000, sent as 1400 with the start flag, 1400 unflagged, then 200 with the end flag.
			int dataSize = (int)(nal.Length - 1);
			uint dataStart = nal.Start + 1;
			bool first = true;
			do
			{
				byte[] data;
				if (dataSize < nFuPayloadSize)
				{
					byte[] header = new byte[2];

					if (first)
					{
						MakeSpsRtpPkt(ref MediaList, frame, nal, ref rtpHeader);
						break;
					}
					else
					{
						// Later fragment shorter than 1400 bytes: the indicator keeps F and NRI
						// (0xe0) with the FU-A type, and the FU header keeps the original type
						// (0x1f) plus the end flag. A NAL with exactly 1400 bytes after its header
						// ends with a 14-byte end fragment carrying no payload.
						header[0] = (byte)((frame.m_btFrame[nal.Start] & 0xe0) | (int)NAL_TYPE.FU_A);
						header[1] = (byte)((frame.m_btFrame[nal.Start] & 0x1f) | 0x40);
					}

                    data = new byte[nRtpHeaderSize + nFuIndicatorSize + dataSize];
                    Buffer.BlockCopy(header, 0, data, nRtpHeaderSize, 2);  //Indicator Fu_header
                    Buffer.BlockCopy(frame.m_btFrame, (int)dataStart, data, nRtpHeaderSize + nFuIndicatorSize, dataSize);  //데이터
                    RtpHeaderCopy(ref rtpHeader, ref data);         // RTP Header

                    MediaList.Add(data);
                    
                    break;
                }
                else
                {
                    data = new byte[nRtpHeaderSize + nFuIndicatorSize + nFuPayloadSize];  //FU헤더와 페이로드헤더 2byte
                    
					byte[] header = new byte[2];

					if (first)
					{
						// The first full fragment sets the start flag, and clearing first makes
						// every later pass build a middle or end fragment.
						header[0] = (byte)((frame.m_btFrame[nal.Start] & 0xe0) | (int)NAL_TYPE.FU_A);
						header[1] = (byte)((frame.m_btFrame[nal.Start] & 0x1f) | 0x80);
						first = false;
					}
					else
					{
						header[0] = (byte)((frame.m_btFrame[nal.Start] & 0xe0) | (int)NAL_TYPE.FU_A);
						header[1] = (byte)((frame.m_btFrame[nal.Start] & 0x1f)| 0x00);
					}

                    Buffer.BlockCopy(header, 0, data, nRtpHeaderSize, 2);
                    Buffer.BlockCopy(frame.m_btFrame, (int)dataStart, data, nRtpHeaderSize + nFuIndicatorSize, nFuPayloadSize);
                    RtpHeaderCopy(ref rtpHeader, ref data);

                    MediaList.Add(data);
                    // Moves the window past the 1400 bytes just sent; the loop ends only through
                    // the break in the short-remainder branch.
                    dataSize -= nFuPayloadSize;
                    dataStart += (uint)(nFuPayloadSize);
                }
            }
            while (true);
        }

        static void RtpHeaderCopy(ref RTP_STANDARD_HEADER rtpHeader, ref byte[] src)
        {           
            // The struct is marshalled into unmanaged memory and its first 12 bytes are copied
            // out, so those bytes follow the struct's native layout. The buffer is freed before
            // the bytes are written over the start of the packet.
            byte[] rtpHeaderTemp = new byte[nRtpHeaderSize];
            IntPtr dst = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(RTP_STANDARD_HEADER)));
            System.Runtime.InteropServices.Marshal.StructureToPtr(rtpHeader, dst, false);
            System.Runtime.InteropServices.Marshal.Copy(dst, rtpHeaderTemp, 0, nRtpHeaderSize);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(dst);
            Buffer.BlockCopy(rtpHeaderTemp, 0, src, 0, nRtpHeaderSize);

            // Only the sequence number at bytes 2-3 and the timestamp at bytes 4-7 are passed
            // through ConvertEndian.
            RtpUtil.ConvertEndian(ref src, 2, 2);
            RtpUtil.ConvertEndian(ref src, 4, 4);

            // Incremented after every packet, so packets of one frame carry consecutive numbers,
            // and a ushort wraps from 65535 to 0.
            rtpHeader.nSeqNumber++;
        }
    }
}
