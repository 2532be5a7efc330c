/*
 * Packs the first audio frame of a MediaObj into one RTP packet, made of a 12-byte header followed
 * by the raw frame bytes. GetG711 fills a header struct, and RtpHeaderCopy marshals it into the
 * packet, swaps its sequence number and timestamp to network byte order and advances the sequence
 * counter, which is handed back through the ref argument.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using CommonLib;

namespace RTPLib
{
    public class RtpG711Standard
    {
        private static readonly Int32 nRtpHeaderSize = 12;

        public static List<byte[]> GetG711(MediaObj MedObj, ref UInt16 nSeqNum)
        {
            AudioFrame frame = (AudioFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();
            RTP_STANDARD_HEADER rtpHeader;

            rtpHeader = new RTP_STANDARD_HEADER();
            rtpHeader.nRTPHead = 0x8080;	// Set MarkBit to 1, Payload Type: 0
            rtpHeader.nSeqNumber = nSeqNum;
            // The frame timestamp is multiplied by 8, so a frame timestamp of 1000 gives an RTP
            // timestamp of 8000.
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 8;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID + 1000;
            byte[] RtpRaw = new byte[frame.m_btFrame.Length + nRtpHeaderSize];
            Buffer.BlockCopy(frame.m_btFrame, 0, RtpRaw, nRtpHeaderSize, frame.m_btFrame.Length);
            RtpHeaderCopy(ref rtpHeader, ref RtpRaw);
            MediaList.Add(RtpRaw);

            // RtpHeaderCopy has already incremented the header's sequence number, so the caller
            // gets the next number to use. Under default unchecked arithmetic, 65535 wraps to 0.
            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }

        /// <summary>
        /// Writes the struct's memory image into bytes 0 to 11 of src. The payload already placed
        /// from byte 12 onward is left untouched.
        /// </summary>
        private static void RtpHeaderCopy(ref RTP_STANDARD_HEADER rtpHeader, ref byte[] src)
        {
            byte[] btRtpHeader = new byte[nRtpHeaderSize];
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER)));
            Marshal.StructureToPtr(rtpHeader, ptr, false);
            Marshal.Copy(ptr, btRtpHeader, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(ptr);
            Buffer.BlockCopy(btRtpHeader, 0, src, 0, nRtpHeaderSize);
            RtpUtil.ConvertEndian(ref src, 2, 2);   // Sequence Number
            RtpUtil.ConvertEndian(ref src, 4, 4);   // Timestamp
            rtpHeader.nSeqNumber++;
        }
    }
}
