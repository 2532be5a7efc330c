using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- RTPH264 Persistence class
    //*****************************************************************************
    public class RTPH264
    {
        /// <summary>
        /// The sequence counter is shared by every H.264 stream in the process and wraps at 65535.
        /// </summary>
        static ushort s_seqNum = 0;
        static readonly int nUdpPackSize    = 1490;
        static readonly int nRtpHeaderSize  = 32;

        /// <summary>
        /// 1490 - 34 = 1456.
        /// </summary>
        static readonly int nRtpPackSize    = nUdpPackSize - 34;
        static readonly int nFuIndicatorSize  = 2;

        /// <summary>
        /// With the 32-byte header and 2 FU bytes, a full FU-A packet is 32 + 2 + 1414 = 1448
        /// bytes.
        /// </summary>
        static readonly int nFuPayloadSize = 1414;

        //*****************************************************************************
        // -- public method
        //*****************************************************************************

        public static List<byte[]> GetH264(MediaObj MedObj)
        {
            VideoFrame                      frame               = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]>                    MediaList           = new List<byte[]>();
            List<NALUnit>                   nalList             = GetNalUnitList(frame);            
            CS_RTP_HEADER_PACKET            rtpHeader           = new CS_RTP_HEADER_PACKET();
            
            /* Rtp Version 2, PT = 98, no Padding, extension, no CSRCC */ 
            rtpHeader.nRTPHead              = (0x62 * 256) + 0x90;
            rtpHeader.nSeqNumber            = s_seqNum;
            rtpHeader.nTimeStamp            = CommUtil.ConvertSystemTimeToLocalTimeT( frame.m_tRecTime);
            rtpHeader.nSyncSrcID            = MedObj.m_nMediaID;
            /* Profile-Defined ID is defined 'YJ' ((byte)89, (byte)74) */
            rtpHeader.bExtProfile           = new byte[] {0x59, 74};            
            rtpHeader.nExtLength            = 512 * 2; // unit is word( 2 byte )
            /* Video Width/Height size */
            rtpHeader.nExtention1 			= (uint)frame.m_nWidth; // width
            rtpHeader.nExtention2 			= (uint)frame.m_nHeight; // Height
            rtpHeader.nExtention3 			= (uint)frame.m_nCodecType; // Codec Type // 0 : JPEG, 1 : MPEG4, 2 : H263, 3 : H264
            /* rec time */
            rtpHeader.nExtention5 			= CommUtil.ConvertSystemTimeToLocalTimeT( frame.m_tRecTime);
            // frame length
            rtpHeader.nExtention6 			= (uint)frame.nLength;
                                  
            int pSlice                      = 0;

            /* Make Rtp Packet */
            foreach (NALUnit nal in nalList)
            {
                switch (nal.TYPE)
                {
                    case NAL_TYPE.SPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        break;
                    case NAL_TYPE.PPS:
                        MakeSpsRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        break;
                    case NAL_TYPE.I_SLICE:
                        MakeSliceRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        break;
                    case NAL_TYPE.P_SLICE_1:
                    case NAL_TYPE.P_SLICE:
                        // Only the first P slice in a frame is split into FU-A packets. Later P
                        // slices are sent whole, each in one packet.
                        if (pSlice == 0)
                        {
                            MakeSliceRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        }
                        else
                        {
                            MakeSpsRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        }
                        ++pSlice;
                        break;
                    case NAL_TYPE.SEI:
                        break;
                }                
            }
            
            if(MediaList.Count != 0)
                MediaList[MediaList.Count - 1][1] = 0xE2;

            return MediaList;
        }

        #region Private Method

        /// <summary>
        /// Finds NAL units that follow 4-byte start codes, keeping only the header bytes 0x67,
        /// 0x68, 0x65, 0x61 and 0x41. Each unit ends one byte before the next start code that is
        /// kept.
        /// </summary>
        private static List<NALUnit> GetNalUnitList(VideoFrame frame)
        {
            List<NALUnit> nalList               = new List<NALUnit>();

            for (uint i = 0; i < frame.nLength - 5; i++)
            {
                /* Check NAL unit start marker (4bytes) */
                if (frame.m_btFrame[i].Equals(0x00) && 
                    frame.m_btFrame[i + 1].Equals(0x00) && 
                        frame.m_btFrame[i + 2].Equals(0x00) && frame.m_btFrame[i + 3].Equals(0x01))
                {
                    //인트라 프레임, 픽쳐 패러매터 셋, 시퀸스 패러매터 셋 타입일때만 RTP패킷 생성
                    if (frame.m_btFrame[i + 4].Equals((byte)0x67)          ||
                        frame.m_btFrame[i + 4].Equals((byte)0x68)          ||
                        frame.m_btFrame[i + 4].Equals((byte)0x65) ||
                        frame.m_btFrame[i + 4].Equals((byte)0x61) ||
                        frame.m_btFrame[i + 4].Equals((byte)0x41))
                    {
                        /* Head type (SPS/PPS/I/P) */
                        if (nalList.Count == 0)
                        {
                            nalList.Add(new NALUnit(i + 4, 0, (NAL_TYPE )frame.m_btFrame[i + 4]));
                        }
                        else
                        {
                            nalList[nalList.Count - 1].End  = i - 1;
                            nalList.Add(new NALUnit(i + 4, 0, (NAL_TYPE)frame.m_btFrame[i + 4]));
                        }
                    }
                }
            }
            /* Last FU (A)'s end is last index */
            if (nalList.Count > 0) nalList[nalList.Count - 1].End = (uint)(frame.nLength - 1);
            return nalList;
        }

        /// <summary>
        /// Sends the whole NAL unit in one packet, with no fragmentation.
        /// </summary>
        private static void MakeSpsRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, NALUnit nal, CS_RTP_HEADER_PACKET rtpHeader)
        {

		    /* SPS RTP Packet Size is Head Packet + H264 Frame Data */
		    byte[] src    = new byte[nRtpHeaderSize + nal.Length];

		    RtpHeaderCopy(rtpHeader, ref src);
		    /* Byte array copying to rtp packet */
		    Buffer.BlockCopy(frame.m_btFrame, (int)nal.Start, 
                    src, nRtpHeaderSize, (int)nal.Length);

		    MediaList.Add(src);
        }
        /// <summary>
        /// Splits the NAL body, minus its header byte, into FU-A fragments of 1414 bytes. The NAL
        /// header's F and NRI bits form the FU indicator (type 28) and its type goes in the FU
        /// header. A NAL that fits in one fragment is sent whole, as one FU may not carry both the
        /// start and end bits.
        /// </summary>
        private static void MakeSliceRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, NALUnit nal, CS_RTP_HEADER_PACKET rtpHeader)
        {
		    /* except NAL header's size */
		    uint remainPayloadLength    = nal.Length - 1;
            uint dstOffset              = nal.Start + 1;

		    bool bFirst                 = true;
            byte[] FuIndicator = new byte[2];
		    /* Last packet checking */
            while(true)
            {
			    /* Check if last packet */
                if (remainPayloadLength < nFuPayloadSize)
                {
                    if (bFirst)
                    {
                        MakeSpsRtpPkt(ref MediaList, frame, nal, rtpHeader);
                        break;
                    }
                    byte[] src = new byte[nRtpHeaderSize + nFuIndicatorSize + remainPayloadLength];

                    FuIndicator[0] = (byte)(((frame.m_btFrame[nal.Start] & 0xE0) | (0x1C)));
                    FuIndicator[1] = (byte)(((frame.m_btFrame[nal.Start] & 0x1F) | (0x40)));
				    /* is last?, is first?, nal type copy FU indicator field */
                    Buffer.BlockCopy(FuIndicator, 0, src, nRtpHeaderSize, 2);
                    Buffer.BlockCopy(frame.m_btFrame, (int)dstOffset, 
                            src, (nRtpHeaderSize + nFuIndicatorSize), (int)remainPayloadLength);
				    RtpHeaderCopy(rtpHeader, ref src);
                    MediaList.Add(src);
				    break;
                }
			    /* Not last packet */
			    /* RTP Packet Size is 2bytes(FU-A) + RTP header */
                byte[] src1                 = new byte[nRtpHeaderSize + nFuIndicatorSize+ nFuPayloadSize];

			    if (bFirst)	
			    {
                    FuIndicator[0] = (byte)(((frame.m_btFrame[nal.Start] & 0xE0) | (0x1C)));
                    // The first fragment sets the start bit 0x80.
                    FuIndicator[1] = (byte)(((frame.m_btFrame[nal.Start] & 0x1F) | (0x80)));
				    /* first FU_A Indicator have to keep NAL Start code field */
                    bFirst = false;
			    }
			    else
			    {
                    FuIndicator[0] = (byte)(((frame.m_btFrame[nal.Start] & 0xE0) | (0x1C)));
                    FuIndicator[1] = (byte)(((frame.m_btFrame[nal.Start] & 0x1F) | (0x00)));
			    }
                /* FU Indicator field copy */
                Buffer.BlockCopy(FuIndicator, 0, src1, nRtpHeaderSize, 2);
			    /* Slice data copy */
                Buffer.BlockCopy(frame.m_btFrame, (int)dstOffset, 
                        src1, (nRtpHeaderSize + nFuIndicatorSize), nFuPayloadSize);
			    /* Rtp Header copy */
			    RtpHeaderCopy(rtpHeader, ref src1);

                MediaList.Add(src1);

			    /* Remain packet setting */
			    remainPayloadLength    -= (uint)nFuPayloadSize;
			    dstOffset += (uint)nFuPayloadSize;
            }
        }

        private static void RtpHeaderCopy(CS_RTP_HEADER_PACKET rtpHeader, ref byte[] src)
        {
            byte[] btRtpHeader          = new byte[nRtpHeaderSize];
            // The counter is advanced before it is used, so the first packet ever sent has
            // sequence number 1.
            s_seqNum++;
		    rtpHeader.nSeqNumber        = s_seqNum;
		    IntPtr ptrHeader            = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CS_RTP_HEADER_PACKET)));
		    Marshal.StructureToPtr(rtpHeader, ptrHeader, false);
		    /* RTP Header Packet */
		    Marshal.Copy(ptrHeader, btRtpHeader, 0, nRtpHeaderSize);
		    Marshal.FreeHGlobal(ptrHeader);
		    Buffer.BlockCopy(btRtpHeader, 0, src, 0, nRtpHeaderSize);
            
		    // Only the sequence number is swapped to network order. The other multi-byte fields
		    // are sent as marshalled.
		    byte temp    = src[2];
		    src[2] = src[3];
		    src[3] = temp;
        }
        #endregion
    }
}
