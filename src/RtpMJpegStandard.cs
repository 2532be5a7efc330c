/*
 * Packs the first frame of a MediaObj, a baseline JPEG image, into RTP packets in the RTP/JPEG
 * layout with payload type 26. GetMJPEG runs ParseJpegImage to find where the scan data starts and
 * to read the sampling type and restart interval. It then fills the JPEG main header, the restart
 * header and a 128-byte quantization table from the frame's markers. When a restart interval
 * exists, MakeRtpPkt puts a 4-byte restart header in every packet; otherwise MakeRtpPktType2
 * leaves it out. In both packers only the first packet carries the 132-byte quantization block,
 * and each packet's fragment offset says where its bytes sit in the scan data. The sequence number
 * advances once per packet and is handed back to the caller, and the last packet gets the marker
 * bit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CommonLib;
using LogLib;

namespace RTPLib
{
    public class RtpMJpegStandard 
    {
        static readonly int nUdpPackSize    = 1456; 
        static readonly int nUdpHeaderSize  = 42;  
        static readonly int nRtpHeaderSize  = 12; 
        /// <summary>
        /// Size of every full packet in both packers: 1456 - 42 = 1414 bytes, headers included.
        /// </summary>
        static readonly int nRtpPackSize    = nUdpPackSize-nUdpHeaderSize; 
        static readonly int nJPEGHeaderSize = 12;
        /// <summary>
        /// Scan bytes in a full non-first packet when the 8-byte main header and the 4-byte restart
        /// header both precede them.
        /// </summary>
        static readonly int nRtpPayloadSize = (nUdpPackSize - nUdpHeaderSize - nRtpHeaderSize - nJPEGHeaderSize); // 1390
        
        public static List<Byte[]> GetMJPEG(MediaObj MedObj, ref ushort nSeqNum)
        {
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<Byte[]> MediaList = new List<byte[]>();
            
            JPEG_INFO                         jpegInfo = new JPEG_INFO();

            JPEG_MAIN_HEADER                  jpegMainHeader = default(JPEG_MAIN_HEADER);
            // Allocated once per frame; JpegMainHeaderCopy rewrites these three bytes for each
            // packet through the shared array reference.
            jpegMainHeader.nFragmentOffset  = new byte[3];

            JPEG_RESTART_MARKER_HEADER        jpegRestartMarkerHeader = default(JPEG_RESTART_MARKER_HEADER);

            JPEG_QUANTIZATION_TABLE           jpegQuantizationTable = default(JPEG_QUANTIZATION_TABLE);
            // Holds two 64-entry 8-bit tables, the first at offset 0 and the second at offset 64.
            jpegQuantizationTable.table     = new byte[128];


            // The order matters. ParseJpegImage fills headerSize, payloadLength, type and dri, and
            // the two calls after it read those values. A frame it cannot parse gives no packet.
            if (!ParseJpegImage(frame, ref jpegInfo, ref jpegQuantizationTable))
                return MediaList;
            SetParamsFromHeader(frame, jpegInfo, ref jpegMainHeader, ref jpegRestartMarkerHeader);
            SetQuantizationTable(frame, jpegInfo, ref jpegQuantizationTable);

            // Width and height are stored in 8-pixel units. If the SOF scan left either at zero,
            // they are taken from the parsed size; for example 640 becomes 80.
            if (jpegMainHeader.nWidth == 0 || jpegMainHeader.nHeight == 0)
            {
                try
                {
                    jpegMainHeader.nWidth = Convert.ToByte((jpegInfo.width >> 3) & 0xFF);
                    jpegMainHeader.nHeight = Convert.ToByte((jpegInfo.height >> 3) & 0xFF);
                    LogManager.OutputDebugString(7,null,
                    string.Format("[ERROR] GetMJPEG : No Data Video Resolution Info In jpegMainHeader"));
                }
                catch (Exception ex)
                {
                    LogManager.OutputDebugString(7,null,
                    string.Format("[EXCEPTION] GetMJPEG : Conv Video Resolution jpegInfo->jpegMainHeader, {0}",ex.Message));
                }
            }

            RTP_STANDARD_HEADER rtpHeader = default(RTP_STANDARD_HEADER);
            // Same bit packing as the H.264 sender, but with payload type 26, so byte 1 of each
            // header starts as 0x1A with the marker clear.
            rtpHeader.nRTPHead      = (ushort)(((26 & 0x0000007F) << 8)
                                             | ((2 & 0x00000003) << 6)
                                             | ((0 & 0x00000001) << 5)
                                             | ((0 & 0x00000001) << 4)
                                             | ((0 & 0x0000000F)));
            rtpHeader.nSeqNumber    = nSeqNum;
            rtpHeader.nTimeStamp    = frame.m_nTimeStamp*90;
            rtpHeader.nSyncSrcID    = MedObj.m_nMediaID;

            // nType has bit 64 set only when ParseJpegImage found a nonzero restart interval, and
            // that case needs packets that carry the restart header.
            if (jpegMainHeader.nType >= 64)
            {
                MakeRtpPkt(ref MediaList, frame, ref rtpHeader, jpegInfo, jpegMainHeader, jpegRestartMarkerHeader, jpegQuantizationTable);
            }
            else
            {
                MakeRtpPktType2(ref MediaList, frame, ref rtpHeader, jpegInfo, jpegMainHeader, jpegRestartMarkerHeader, jpegQuantizationTable);
            }

            nSeqNum = rtpHeader.nSeqNumber;

            if (MediaList.Count != 0) 
            {
                // 154 is 0x80 | 26, the marker bit plus payload type 26, written into byte 1 of
                // the final packet.
                MediaList[MediaList.Count - 1][1] = 154;
            }

            return MediaList;
        }
        
        static void SetParamsFromHeader(VideoFrame frame, JPEG_INFO jpegInfo, ref JPEG_MAIN_HEADER jpegMainHeader, ref JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader)
        {
            // A Q of 255 tells the receiver that the quantization tables travel in-band in the
            // first packet of the frame.
            jpegMainHeader.nQ = 0xFF;

            // All ones sets the F and L bits and the maximum restart count, the RTP/JPEG form for
            // restart intervals not aligned with packet boundaries.
            jpegRestartMarkerHeader.nFLRestartCount = 0xFFFF;

            // Example: a type of 1 with a DRI present gives 65, while the same frame without DRI
            // stays 1.
            jpegMainHeader.nType = (byte)(jpegInfo.type | (jpegInfo.dri != 0 ? 64 : 0));

            for (int i = 0; i < jpegInfo.headerSize; i++)
            {
                byte[] frame_temp = frame.m_btFrame;
                //SOF0
                if (frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xC0) ||
                    frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xC1) ||
                    frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xC2))
                {
                    // SOF holds height at i+5..i+6 and width at i+7..i+8; these shifts produce
                    // (value >> 3) & 0xFF. Example: height 480 = 0x01E0 gives 0x20 | 0x1C = 60.
                    jpegMainHeader.nHeight = (byte)((frame_temp[i + 5] << 5) | ((frame_temp[i + 6] & 0xF8) >> 3));
                    jpegMainHeader.nWidth = (byte)((frame_temp[i + 7] << 5) | ((frame_temp[i + 8] & 0xF8) >> 3));
                }

                //DRI
                if (frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xDD))
                {
                    // DRI carries its 16-bit interval after the two length bytes, at i+4 and i+5.
                    jpegRestartMarkerHeader.nRestartInterval = (ushort)((frame_temp[i + 4] << 8) | frame_temp[i + 5]);
                }

                // SOS
                if (frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xDA))
                {
                    // Every header marker precedes SOS, so the scan stops there instead of
                    // searching entropy-coded data.
                    break;
                }
            }
            return;
        }

        static void SetQuantizationTable(VideoFrame frame, JPEG_INFO jpegInfo, ref JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int table_no = 0;
            byte[] frame_temp = frame.m_btFrame;

            // Declares two 64-byte tables (128 bytes) with 8-bit precision, the only layout
            // JpegQuantizationTableCopy sends.
            jpegQuantizationTable.length = (byte)(1 * 2 * 64);
            jpegQuantizationTable.precision = 0;

            for (int i = 0; i < jpegInfo.headerSize - 8; i++)
            {
                // DQT
                if (frame_temp[i] == (0xFF) && frame_temp[i + 1] == (0xDB))
                {
                    // DQT is followed by a 16-bit segment length and then a byte whose high nibble
                    // is precision and low nibble is table id.
                    int table_len = ((frame_temp[i + 2] << 8) | (frame_temp[i + 3]));
                    int table_pq = ((frame_temp[i + 4] & 0xF0) >> 4);
                    int table_id = (frame_temp[i + 4]      & 0x0F);
                    // For an 8-bit segment holding one table the length is 67, giving 64, so id 0
                    // lands at offset 0 and id 1 at offset 64. A segment holding two tables has
                    // length 132, giving 129.
                    int headerSize = table_pq==1? (table_len - 3)*2 : (table_len - 3);

                    // Stops before any copy that would run past the 128-byte table. This covers
                    // ids above 1, and id 1 in a two-table segment, where 129 + 64 exceeds 128.
                    if (table_id * headerSize + 64 > jpegQuantizationTable.table.Length)
                        break;

                    Buffer.BlockCopy(frame_temp, (i + 5), jpegQuantizationTable.table, (table_id * headerSize), 64);
                    table_no++;

                    {
                        // The byte right after the first 64 entries is tested as the id byte of a
                        // second table in the same segment. When it reads 0x01, that table fills
                        // offset 64 and table_no reaches at least 2.
                        if (frame_temp[i + 5 + 64] == 0x01)
                        {
                            Buffer.BlockCopy(frame_temp, (i + 5 + 65), jpegQuantizationTable.table, 64, 64);
                            table_no += 2;
                        }
                    }
                    // Stops once two tables are stored, either from two one-table segments or from
                    // one two-table segment.
                    if (table_no >= 2)
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Walks the JPEG markers up to SOS. It returns true only when SOS is reached, and any byte
        /// that is not a marker where one is expected returns false.
        /// </summary>
        static bool ParseJpegImage(VideoFrame frame, ref JPEG_INFO jpegInfo, ref JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int i, j;

            jpegQuantizationTable.length = 128;
            jpegQuantizationTable.precision = 0;

            int start = 0;
            byte[] imageData;

            // A frame not starting with 0xFF is searched in its first 128 bytes for FF D8. With no
            // break the last match wins, and with no match start stays 0 and the whole buffer is
            // copied.
            if (frame.m_btFrame[0] != 0xFF)
            {
                for (i = 0; i < 128; i++)
                {
                    if (frame.m_btFrame[i] == 0xFF && frame.m_btFrame[i + 1] == 0xD8) start = i;
                }
                imageData = new byte[frame.m_btFrame.Length - start];
                Buffer.BlockCopy(frame.m_btFrame, start, imageData, 0, frame.m_btFrame.Length - start);
            }
            else
            {
                imageData = frame.m_btFrame;
            }

            byte[] marker = new byte[2];
            int ptr = 0;
            // Counts bytes from the SOI position, so ptr and limit are both relative to imageData.
            int limit = frame.m_btFrame.Length - start;
            int length = 0;
            int marker_offset = 0;

            while (ptr < limit)
            {
                marker[0] = imageData[ptr++];
                marker[1] = imageData[ptr++];

                // Every step must land on a 0xFF marker byte; anything else ends parsing with
                // false.
                if (marker[0] != 0xFF)
                    return false;

                // A second 0xFF and the SOI/EOI codes carry no length field, so only the two
                // marker bytes are consumed.
                if (marker[1] == 0xFF || marker[1] == 0xD8 || marker[1] == 0xD9)
                    continue;

                marker_offset = ptr;
                // The length field counts its own two bytes. Adding it to ptr at the end of the
                // loop therefore lands exactly on the next marker.
                length = (imageData[ptr] << 8 | imageData[ptr + 1]);

                switch (marker[1])
                {
                    case 0xC0: /* start of frame 0 */
                        jpegInfo.precision = imageData[marker_offset + 2];
                        jpegInfo.height = (imageData[marker_offset + 3] << 8) | imageData[marker_offset + 4];
                        jpegInfo.width = (imageData[marker_offset + 5] << 8) | imageData[marker_offset + 6];
                        jpegInfo.components = imageData[marker_offset + 7];
                        jpegInfo.luma_table = -1;
                        jpegInfo.chroma_table = -1;
                        for (i = 0; i < jpegInfo.components; i++)
                        {
                            j = (8 + i * 3);
                            if (imageData[marker_offset + j] == (0x01))   // Y
                            {
                                if (imageData[marker_offset + j + 1] != (0x21) && imageData[marker_offset + j + 1] != (0x22))
                                {
                                    Console.WriteLine("11");
                                    return false;
                                }
                                // Luma sampling 0x21 gives type 0 and 0x22 gives type 1; chroma
                                // must be 0x11, and any other sampling rejects the frame.
                                jpegInfo.type = (byte)((imageData[marker_offset + j + 1] & 0x0F) - 1);
                                jpegInfo.luma_table = imageData[marker_offset + j + 2];
                            }
                            else if (imageData[marker_offset + j] == (0x02))  // Cb
                            {
                                if (imageData[marker_offset + j + 1] != (0x11))
                                {
                                    Console.WriteLine("22");
                                    return false;
                                }
                                // Only the first chroma table id seen is kept, so Cb's id wins
                                // when both chroma components appear.
                                if (jpegInfo.chroma_table == -1) jpegInfo.chroma_table = imageData[marker_offset + j + 2];
                            }
                            else if (imageData[marker_offset + j] == (0x03))  // Cr
                            {
                                if (imageData[marker_offset + j + 1] != (0x11))
                                {
                                    Console.WriteLine("33");
                                    return false;
                                }
                                if (jpegInfo.chroma_table == -1) jpegInfo.chroma_table = imageData[marker_offset + j + 2];
                            }
                        }
                        break;

                    case 0xDA:  /* start of scan */
                        // ptr sits on the SOS length field, so scan data begins length bytes
                        // later. Example: a 10,000-byte buffer with start 0, ptr 600 and length 12
                        // gives payloadLength 9388 and headerSize 612. When nLength equals the
                        // buffer length, headerSize is then the offset of the first scan byte in
                        // m_btFrame.
                        jpegInfo.payloadLength = limit - ptr - length;
                        jpegInfo.headerSize = frame.nLength - jpegInfo.payloadLength;
                        return true;

                    case 0xC4:  /* huffman table */
                    case 0xC8:  /* jpeg extensions */

                    case 0xCC:  /* arithmetic coding tables */
                    case 0xDB:  /* define quantization table */
                        break;
                    case 0xE8:
                        break;
                    case 0xE9:
                        break;
                    case 0xEA:
                        break;
                    case 0xEB:
                        break;
                    case 0xEC:
                        break;
                    case 0xED:
                        break;
                    case 0xEE:
                        break;
                    case 0xEF:
                        break;
                    case 0xF0:
                        break;
                    case 0xF1:
                        break;
                    case 0xF2:
                        break;
                    case 0xF3:
                        break;
                    case 0xF4:
                        break;
                    case 0xF5:
                        break;
                    case 0xF6:
                        break;
                    case 0xF7:
                        break;
                    case 0xF8:
                        break;
                    case 0xF9:
                        break;
                    case 0xFA:
                        break;
                    case 0xFB:
                        break;
                    case 0xFC:
                        break;
                    case 0xFD:
                        break;
                    case 0xFE:  /* COM */
                        break;
                    case 0xDD:  /* DRI */
                        // Read after the two length bytes; a nonzero value later sets bit 64 of
                        // the RTP/JPEG type.
                        jpegInfo.dri = (short)((imageData[marker_offset + 2] << 8) | imageData[marker_offset + 3]);
                        break;
                    case 0xD9:
                        break;
                    case 0xE0:
                        break;
                    case 0xE1:
                        break;
                    case 0xE2:
                        break;
                    case 0xE3:
                        break;
                    case 0xE4:
                        break;
                    case 0xE5:
                        break;
                    case 0xE6:
                        break;
                    case 0xE7:
                        break;
                    case 0xD8:
                        break;
                    case 0xD0:
                        break;
                    default:
                        break;
                }
                ptr += length;
            }
            // Reached when the markers run out before an SOS is found.
            return false;
        }

        static void MakeRtpPkt(ref List<Byte[]> MediaList, VideoFrame frame, ref RTP_STANDARD_HEADER rtpHeader, JPEG_INFO jpegInfo, JPEG_MAIN_HEADER jpegMainHeader, JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader, JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int remain = jpegInfo.payloadLength;
            int fragmentOffset = 0;
            int frameStart = jpegInfo.headerSize;
            bool bFirst = true;

            do
            {
                byte[] headerData=null;
                if (bFirst)
                {
                    // With 12 RTP, 8 main, 4 restart and 132 table bytes, a full first packet of
                    // 1258 scan bytes is exactly 1414 bytes. The table block starts at 24 and scan
                    // data at 156.
                    headerData = new Byte[nRtpHeaderSize + nJPEGHeaderSize + 132 + Math.Min(remain, 1258)];
                    
                    RtpHeaderCopy(ref rtpHeader, ref headerData);
                    JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref headerData, 20);
                    JpegQuantizationTableCopy(jpegQuantizationTable, ref headerData, nRtpHeaderSize + nJPEGHeaderSize);

                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + nJPEGHeaderSize + 132, Math.Min(remain, 1258));
                    // Advances by 1258 even when fewer bytes were left. A remain of zero or below
                    // then ends the loop after this single packet.
                    frameStart += 1258;
                    remain -= 1258;
                    fragmentOffset += 1258;
                    bFirst = false;
                }
                else if (remain < nRtpPayloadSize)
                {
                    headerData = new Byte[remain + nRtpHeaderSize + nJPEGHeaderSize];
                       
                        RtpHeaderCopy(ref rtpHeader, ref headerData);
                        JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref headerData, 20);

                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + nJPEGHeaderSize, remain);

                    // Only the final short packet takes this branch. Subtracting a full payload
                    // drives remain to zero or below, which ends the loop without advancing
                    // frameStart.
                    remain -= nRtpPayloadSize;
                }
                else
                {
                    headerData = new Byte[nRtpPackSize];
                        RtpHeaderCopy(ref rtpHeader, ref headerData);
                        JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref headerData, 20);

                    // Example: 3000 scan bytes go out as 1258, 1390 and 352 bytes at fragment
                    // offsets 0, 1258 and 2648, leaving remain at -1038 after the last.
                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + nJPEGHeaderSize, nRtpPayloadSize);
                    frameStart += nRtpPayloadSize;
                    fragmentOffset += nRtpPayloadSize;
                    remain -= nRtpPayloadSize;
                }
                MediaList.Add(headerData);
                
            }
            while (remain > 0);
        }

        static void MakeRtpPktType2(ref List<Byte[]> MediaList, VideoFrame frame, ref RTP_STANDARD_HEADER rtpHeader, JPEG_INFO jpegInfo, JPEG_MAIN_HEADER jpegMainHeader, JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader, JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int remain = jpegInfo.payloadLength;
            int fragmentOffset = 0;
            int frameStart = jpegInfo.headerSize;
            bool bFirst = true;

            // Only the 8-byte main header precedes the data here, since no restart header is sent.
            int jpegHeaderSize = 8;

            // 1456 - 42 - 12 - 8 = 1394 scan bytes per full non-first packet.
            int nValidPayloadSize = nUdpPackSize - nUdpHeaderSize - nRtpHeaderSize - jpegHeaderSize;
            do
            {
                byte[] headerData = null;
                if (bFirst)
                {
                    // 12 + 8 + 132 + 1262 = 1414, so a full first packet matches nRtpPackSize with
                    // the table block starting at offset 20.
                    headerData = new Byte[nRtpHeaderSize + jpegHeaderSize + 132 + Math.Min(remain, 1262)];
                    {
                        RtpHeaderCopy(ref rtpHeader, ref headerData);//RTPéêñ„ç 12byte
						JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);//JPEGRTPéêñ„ç 8byte
						JpegQuantizationTableCopy(jpegQuantizationTable, ref headerData, nRtpHeaderSize + jpegHeaderSize);//QUANTIZ TABLEíŒálèëÇ´ 132byte
                    }
               

                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + jpegHeaderSize + 132, Math.Min(remain, 1262)); 
         
                    frameStart += 1262;
                    remain -= 1262;
                    fragmentOffset += 1262;
                    bFirst = false;
                }
                else if (remain < nValidPayloadSize)
                {
                    headerData = new Byte[remain + nRtpHeaderSize + jpegHeaderSize]; 
                    { 
                        RtpHeaderCopy(ref rtpHeader, ref headerData);
                        JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);
                    }
                   
                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + jpegHeaderSize, remain);
                    // Example: 3000 scan bytes go out as 1262, 1394 and 344 bytes at offsets 0,
                    // 1262 and 2656, and this subtraction leaves -1050 to stop the loop.
                    remain -= nValidPayloadSize;
                }
                else
                {
                    headerData = new Byte[nRtpPackSize];
                   
                    RtpHeaderCopy(ref rtpHeader, ref headerData); 
					JpegMainHeaderCopy(jpegMainHeader, ref headerData, fragmentOffset);
                    Buffer.BlockCopy(frame.m_btFrame, frameStart, headerData, nRtpHeaderSize + jpegHeaderSize, nValidPayloadSize);   
                    
                    frameStart += nValidPayloadSize;
                    fragmentOffset += nValidPayloadSize;
                    remain -= nValidPayloadSize;
                }
                MediaList.Add(headerData);
            }
            while (remain > 0);
        }

        //rtp í¨ê}Ç∏ÇÈä÷êî

        static void RtpHeaderCopy(ref RTP_STANDARD_HEADER rtpHeader, ref byte[] src)
        {
            // Works like the H.264 sender: marshal, copy 12 bytes, byte-swap the sequence number
            // and timestamp, then increment the sequence number.
            byte[] rtpHeaderTemp = new byte[nRtpHeaderSize];
            IntPtr dst = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER)));
            Marshal.StructureToPtr(rtpHeader, dst, false);
            Marshal.Copy(dst, rtpHeaderTemp, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(dst);
            Buffer.BlockCopy(rtpHeaderTemp, 0, src, 0, nRtpHeaderSize);

            RtpUtil.ConvertEndian(ref src, 2, 2);
            RtpUtil.ConvertEndian(ref src, 4, 4);

            rtpHeader.nSeqNumber++;
        }

        static void JpegMainHeaderCopy(JPEG_MAIN_HEADER mainHeader, ref byte[] src, int fragmentOffset)
        {                      
            // Only the low three bytes of the offset are kept before ConvertEndian reorders them;
            // offsets above 16,777,215 do not fit.
            byte[] fragmentOffsetByte = BitConverter.GetBytes(fragmentOffset);
            Buffer.BlockCopy(fragmentOffsetByte, 0, mainHeader.nFragmentOffset, 0, 3);
            RtpUtil.ConvertEndian(ref mainHeader.nFragmentOffset, 0, 3);

            // Writes the 8-byte main header at offsets 12-19 in order: type-specific, 3-byte
            // fragment offset, type, Q, width and height.
            src[12] = mainHeader.nTypeSpec;
            src[13] = mainHeader.nFragmentOffset[0];
            src[14] = mainHeader.nFragmentOffset[1];
            src[15] = mainHeader.nFragmentOffset[2];
            src[16] = mainHeader.nType;
            src[17] = mainHeader.nQ;
            src[18] = mainHeader.nWidth;
            src[19] = mainHeader.nHeight;
        }

        static void JpegRestartMarkerHeaderCopy(JPEG_RESTART_MARKER_HEADER markerHeader, ref byte[] src, int start)  
        {
            
            byte[] tmp = new byte[4];
            int byteNum = 4;
            IntPtr dst = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(JPEG_RESTART_MARKER_HEADER)));
            Marshal.StructureToPtr(markerHeader, dst, false);
            Marshal.Copy(dst, tmp, 0, byteNum);
            Marshal.FreeHGlobal(dst);

            // Only the first two bytes, the restart interval, are reordered. With nFLRestartCount
            // set to 0xFFFF the other two bytes read the same in either order.
            RtpUtil.ConvertEndian(ref tmp, 0, 2);
            
            Buffer.BlockCopy(tmp,0,src,start,byteNum);
        }

        static void JpegQuantizationTableCopy(JPEG_QUANTIZATION_TABLE quantizationTable, ref byte[] src, int start)
        {
            int byteNum = 132;
            src[start] = quantizationTable.mbz;
            src[start + 1] = quantizationTable.precision;
            // The length is written high byte first, so 128 becomes 0x00 0x80 after the MBZ and
            // precision bytes.
            byte[] lengthBytes = BitConverter.GetBytes(quantizationTable.length);
            src[start + 2] = lengthBytes[1];
            src[start + 3] = lengthBytes[0];

            // Copies the 128 table bytes into start + 4 through start + 131, completing the
            // 132-byte block.
            for (int i = start + 4; i < start + byteNum; i++)
            {
                 src[i] = quantizationTable.table[i-start-4];
            }          
        }
    }
}
