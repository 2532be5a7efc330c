/*
 * Builds one RTP packet for the first audio frame of a MediaObj. It adds a 16-byte header
 * extension carrying a record time and a timezone, so 28 header bytes come before the frame bytes.
 * RtpHeaderCopy marshals the header struct into the packet, swaps the sequence number and
 * timestamp to network byte order and advances the sequence counter. GetG711 then swaps the
 * extension's record time and timezone itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using CommonLib;

namespace RTPLib
{
    public class RtpG711StandardRectime
    {
        private static readonly Int32 nExtensionHeaderSize = 16;
        /// <summary>
        /// Every packet reserves these 28 bytes before the payload, which is why the frame is
        /// copied to offset nRtpHeaderSize.
        /// </summary>
        private static readonly Int32 nRtpHeaderSize = 12 + nExtensionHeaderSize; 	// header + extension

        public static List<byte[]> GetG711(MediaObj MedObj, ref UInt16 nSeqNum, UInt32 rectime, Int16 timezone)
        {
            AudioFrame frame = (AudioFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();
            RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader;

            rtpHeader = new RTP_STANDARD_HEADER_EX_REC_TIME();
            // Unlike 0x8080 in the plain packer, this value also sets the RTP extension bit,
            // announcing the 16 extra header bytes.
            rtpHeader.nRTPHead = 0x8090;	// Set MarkBit to 1, Payload Type: 0
            rtpHeader.nSeqNumber = nSeqNum;
            rtpHeader.nTimeStamp = frame.m_nTimeStamp * 8;
            rtpHeader.nSyncSrcID = MedObj.m_nMediaID + 1000;
            rtpHeader.bExtProfile = new byte[2];
            rtpHeader.bExtProfile[0] = 0x4D;
            rtpHeader.bExtProfile[1] = 0x47;
            rtpHeader.nExtLength = 0x0300;
            // The caller's record time is shifted by RTP_DEF_VALUE.NTP_VALUE before it is stored.
            rtpHeader.nRecTime = rectime + RTP_DEF_VALUE.NTP_VALUE; 
            rtpHeader.padding1 = 0;
            rtpHeader.padding2 = 0;
            rtpHeader.timezone = timezone;

            byte[] RtpRaw = new byte[frame.m_btFrame.Length + nRtpHeaderSize];
            Buffer.BlockCopy(frame.m_btFrame, 0, RtpRaw, nRtpHeaderSize, frame.m_btFrame.Length);
            RtpHeaderCopy(ref rtpHeader, ref RtpRaw);
            // These swaps must run after RtpHeaderCopy, because it overwrites bytes 0 to 27 with
            // the unswapped struct image and would undo them.
            RtpUtil.ConvertEndian(ref RtpRaw, 16, 4);   // RecTime
            RtpUtil.ConvertEndian(ref RtpRaw, 26, 2);	// Timezone
            MediaList.Add(RtpRaw);

            // The counter has been advanced once by RtpHeaderCopy, so 100 passed in comes back as
            // 101.
            nSeqNum = rtpHeader.nSeqNumber;
            return MediaList;
        }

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
            rtpHeader.nSeqNumber++;
        }
    }
}
