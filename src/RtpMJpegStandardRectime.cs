/*
 * Turns one JPEG frame into a list of RTP packets in the RTP/JPEG payload layout, each with a
 * header extension that carries a record time and a time zone. GetMJPEG first walks the frame's
 * markers to find the scan data and sampling type, then fills the JPEG main header, restart header
 * and quantization table from the same bytes. It picks one of two fragmenters according to whether
 * a restart interval was found. Both share the caller's sequence counter through a ref header that
 * RtpHeaderCopy advances once per packet, and GetMJPEG hands the next number back and sets the
 * marker bit on the last packet.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- RtpMJpegStandardRectime class
    //*****************************************************************************
    public class RtpMJpegStandardRectime
    {
        /// <summary>
        /// Sixteen extension bytes after the 12-byte fixed RTP header give the 28-byte header
        /// written at the start of every packet.
        /// </summary>
        private static readonly int nExtensionHeaderSize = 16;
        private static readonly int nUdpPackSize = 1456;
        private static readonly int nUdpHeaderSize = 42;
        private static readonly int nRtpHeaderSize = 12 + nExtensionHeaderSize;
        private static readonly int nJpegMainHeaderSize = 8;
        private static readonly int nJpegRestartMarkerHeaderSize = 4;
        /// <summary>
        /// 1456 - 42 = 1414 bytes, the size of every packet whose payload fills it.
        /// </summary>
        private static readonly int nRtpPackSize = nUdpPackSize - nUdpHeaderSize;
        private static readonly int nJPEGHeaderSize = nJpegMainHeaderSize + nJpegRestartMarkerHeaderSize;
        /// <summary>
        /// Four bytes of table header, holding MBZ, precision and a 16-bit length, then 128 bytes
        /// for two 64-entry 8-bit tables.
        /// </summary>
        private static readonly int nJpegQuantizationTableSize = 132;
        /// <summary>
        /// 1456 - 42 - 28 - 12 = 1374 bytes of scan data in a full packet when the restart header
        /// is present, so 28 + 12 + 1374 fills 1414.
        /// </summary>
        private static readonly int nRtpPayloadSize = nUdpPackSize - nUdpHeaderSize - nRtpHeaderSize - nJPEGHeaderSize;

        //*****************************************************************************
        // -- public method
        //*****************************************************************************
        public static List<byte[]> GetMJPEG(MediaObj MedObj, ref ushort nSeqNum, uint rectime, short timezone)
        {
            // Only the first frame of the media object is sent.
            VideoFrame frame = (VideoFrame)MedObj.m_lstFrame[0];
            List<byte[]> MediaList = new List<byte[]>();

            JPEG_INFO jpegInfo = new JPEG_INFO();
            JPEG_MAIN_HEADER jpegMainHeader = new JPEG_MAIN_HEADER();
            // Holds the 24-bit fragment offset, which JpegMainHeaderCopy overwrites for every
            // packet.
            jpegMainHeader.nFragmentOffset = new byte[3];
            JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader = new JPEG_RESTART_MARKER_HEADER();
            JPEG_QUANTIZATION_TABLE jpegQuantizationTable = new JPEG_QUANTIZATION_TABLE();

            // Two 64-byte tables: SetQuantizationTable puts luma at 0 and chroma at 64, and the
            // first packet carries all 128 bytes.
            jpegQuantizationTable.table = new byte[128];

            // ParseJpegImage must run first because it fills headerSize, payloadLength, dri and
            // type. The header setters below read all of these. A frame that it cannot parse gives
            // no packet.
            if (!ParseJpegImage(frame, ref jpegInfo, ref jpegQuantizationTable))
                return MediaList;

            /* Jpeg Main Header Setting */
            SetParamsFromHeader(frame, jpegInfo, ref jpegMainHeader, ref jpegRestartMarkerHeader);
            // Both setters read the frame only up to headerSize, so they depend on ParseJpegImage
            // having set it.
            SetQuantizationTable(frame, jpegInfo, ref jpegQuantizationTable);

            /* Rtp Standard Extension Header Setting */
            RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader = new RTP_STANDARD_HEADER_EX_REC_TIME();

            /* Rtp Version 2, PT = 26, no Padding, extension, no CSRCC */
            rtpHeader.nRTPHead          = 0x1A90;
            /* Sequence Number is start after registration */
            rtpHeader.nSeqNumber        = nSeqNum;
            /* Time stamp is image capture time */
            rtpHeader.nTimeStamp        = frame.m_nTimeStamp * 90;
            /* Sync Source ID of StreamServer, may be changed */
            rtpHeader.nSyncSrcID        = MedObj.m_nMediaID;
            /* Profile-Defined ID is defined 'MG' ((byte)77, (byte)71) */
            rtpHeader.bExtProfile       = new byte[] { 77, 71 };
            /* Length of extension data */
            rtpHeader.nExtLength        = 512 + 256;
            /* Record time NTP timestamp format is 64bits but use above half bits only */
            rtpHeader.nRecTime          = rectime + RTP_DEF_VALUE.NTP_VALUE;
            /* must be zero */
            rtpHeader.padding1          = 0;
            rtpHeader.padding2          = 0;
            rtpHeader.timezone          = timezone;

            /* Make Rtp Packet */
            if(jpegMainHeader.nType >= 64)
                MakeRtpPkt(ref MediaList, frame, ref rtpHeader, jpegInfo, jpegMainHeader, jpegRestartMarkerHeader, jpegQuantizationTable);
            else
                MakeRtpPktType2(ref MediaList, frame, ref rtpHeader, jpegInfo, jpegMainHeader, jpegRestartMarkerHeader, jpegQuantizationTable);

            /* Sequence Number is start after sending media first time */
            nSeqNum = rtpHeader.nSeqNumber;

            //Make Marker bit
            if(MediaList.Count != 0)
                MediaList[MediaList.Count - 1][1] = 0x9A;

                // Both fragmenters add a packet before testing the remaining length, so after a
                // successful parse the list holds at least one packet, and its last entry has byte
                // 1 set to 0x9A, payload type 26 with the marker bit, to end the frame.
                return MediaList;
        }

        #region Private Method
        /// <summary>
        /// Fills the main-header fields that stay the same in every fragment: Q, type, and width
        /// and height in units of 8 pixels, plus the restart interval. A restart count of 0xFFFF
        /// sets every bit of the F, L and count fields.
        /// </summary>
        private static void SetParamsFromHeader(VideoFrame frame, JPEG_INFO jpegInfo, ref JPEG_MAIN_HEADER jpegMainHeader, ref JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader)
        {
            // A Q of 128 or more tells the receiver that the quantization tables travel in-band,
            // which the fragmenters do in the first packet.
            jpegMainHeader.nQ = 0xFF;
            /* default setting restart interval count */
            jpegRestartMarkerHeader.nFLRestartCount = 0xFFFF;
            // Bit 64 marks that a restart marker header follows the main header; type 1 with a DRI
            // of 16 gives 65, and GetMJPEG then picks MakeRtpPkt.
            jpegMainHeader.nType = (byte)(jpegInfo.type | (jpegInfo.dri != 0 ? 64 : 0));

            byte[] src = frame.m_btFrame;
            for (int i = 0; i < jpegInfo.headerSize; i++)
            {
                if (src[i] == 0xFF && src[i + 1] == 0xC0)
                {
                    // SOF0 is FF C0, two length bytes, precision, then height and width high byte
                    // first. Shifting by 5 and 3 divides by 8: height 480 (01 E0) gives 0x20 |
                    // 0x1C = 60. The byte cast keeps 8 bits, so sizes above 2040 wrap.
                    jpegMainHeader.nHeight = (byte)((src[i + 5] << 5) | (src[i + 6] >> 3));
                    jpegMainHeader.nWidth = (byte)((src[i + 7] << 5) | (src[i + 8] >> 3));
                }

                // DRI is FF DD, a two-byte length, then the 16-bit restart interval.
                if (src[i] == 0xFF && src[i + 1] == 0xDD)
                {
                    /* get restart interval */
                    jpegRestartMarkerHeader.nRestartInterval = (ushort)((src[i + 4] << 8) | src[i + 5]);
                }

                // Stops at the start of scan so scan bytes are not taken for markers.
                if (src[i] == 0xFF && src[i + 1] == 0xDA)
                    break;
            }
        }

        /// <summary>
        /// Copies up to two 64-byte DQT tables into the 128-byte table, placing each at its id
        /// times its segment's data length, and stops once two are found.
        /// </summary>
        private static void SetQuantizationTable(VideoFrame frame, JPEG_INFO jpegInfo, ref JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int nQuantCount = 0;
            byte[] src = frame.m_btFrame;

            /* default setting */
            jpegQuantizationTable.length = 128;
            jpegQuantizationTable.precision = 0x00;
            for (int i = 0; i < jpegInfo.headerSize - 8; i++)
            {
                if (src[i] == 0xFF && src[i + 1] == 0xDB)
                {
                    int length = (src[i + 2] << 8) | src[i + 3];
                    int precision = (src[i + 4] & 0xF0) >> 4;
                    int id = (src[i + 4] & 0x0F);

                    // The segment length counts itself and the Pq/Tq byte, so one 8-bit table
                    // gives 67 - 3 = 64, and a segment with two tables gives 132 - 3 = 129.
                    int dataLength = (precision == 1) ? (length - 3) * 2 : length - 3;

                    // Id 0 always fits; id 1 fits only from a one-table segment (64 + 64 = 128);
                    // any other placement ends the search.
                    if ((id * dataLength) + 64 > jpegQuantizationTable.table.Length)
                        break;

                    Buffer.BlockCopy(src, i + 5, jpegQuantizationTable.table, id * dataLength, 64);
                    nQuantCount++;

                    // A 0x01 right after the first 64 values is the Pq/Tq byte of a second 8-bit
                    // table with id 1 in the same segment, which goes at offset 64; adding 2 ends
                    // the search. With separate segments for id 0 and id 1, each adds 1 and the
                    // count reaches 2 at the second.
                    if (src[i + 5 + 64] == 0x01)
                    {
                        Buffer.BlockCopy(src, i + 5 + 65, jpegQuantizationTable.table, 64, 64);
                        nQuantCount += 2;
                    }

                    if (nQuantCount >= 2)
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the markers from SOI and returns true only on reaching SOS, by which point it has
        /// set type, tables, size, restart interval, headerSize and payloadLength. A marker byte
        /// other than 0xFF, unsupported sampling, or running out of data returns false.
        /// </summary>
        private static bool ParseJpegImage(VideoFrame frame, ref JPEG_INFO jpegInfo, ref JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            /* default setting */
            jpegQuantizationTable.length        = 128;
            jpegQuantizationTable.precision     = 0x00;

            // marker가 앞에 붙는 내용이 있을경우 marker찾기.
            int headsize = 0;
            byte[] src;
            // When the frame does not begin with 0xFF, the last FF D8 found at indexes 0 to 127 is
            // taken as SOI, and everything before it is left out of a new copy. With no match
            // headsize stays 0, and the first marker check fails.
            if(frame.m_btFrame[0] != 0xFF)
            {
                for(int i = 0; i<128; i++)
                {
                    if (frame.m_btFrame[i] == 0xFF && frame.m_btFrame[i + 1] == 0xD8)
                    {
                        headsize = i;
                    }
                }


                src = new byte[frame.m_btFrame.Length - headsize];


                   
                Buffer.BlockCopy(frame.m_btFrame, headsize, src, 0, frame.m_btFrame.Length - headsize);
            }
            else
            {
                src = frame.m_btFrame;
            }


            byte[] marker = new byte[2];
            int idx = 0;
            int length = frame.m_btFrame.Length - headsize;
            int secLength = 0;
            int markerIdx = 0;
            /* find soi */
            while(idx < length)
            {
                marker[0] = src[idx++];
                marker[1] = src[idx++];
                if(marker[0] != 0xFF)
                    return false;

                // Fill bytes, SOI and EOI have no length field, so only their two marker bytes are
                // skipped.
                if(marker[1] == 0xFF || marker[1] == 0xD8 || marker[1] == 0xD9)
                    continue;

                /* has length field */
                markerIdx = idx;
                // idx now points at the big-endian segment length, which counts its own two bytes,
                // so idx + secLength is the first byte after the segment.
                secLength = (src[idx] << 8) | src[idx + 1];
                switch(marker[1])
                {
                /* sof */
                case 0xC0:

                    {
                        // header's Img height and width
                        jpegInfo.precision  = src[markerIdx + 2];
                        jpegInfo.height     = (src[markerIdx + 3] << 8) | src[markerIdx + 4];
                        jpegInfo.width      = (src[markerIdx + 5] << 8) | src[markerIdx + 6];
                        jpegInfo.components = src[markerIdx + 7];
                        // -1 means no component has named a table yet.
                        jpegInfo.luma_table = -1;
                        jpegInfo.chroma_table = -1;

                        // header's Img Color compoents
                        for(int i = 0; i < jpegInfo.components; i++)
                        {
                            // Each component is three bytes after the first 8: id, sampling
                            // factors (horizontal in the high nibble), and table id.
                            int offset = 8 + (i * 3);
                            if(src[markerIdx + offset] == 0x01)
                            {
                                /* determine type (subsampling ration) */
                                if(src[markerIdx + offset + 1] != 0x21 && src[markerIdx + offset + 1] != 0x22)
                                {
                                    Console.WriteLine("11");
                                    return false;
                                }

                                // Luma must be 2x1 (0x21) or 2x2 (0x22) against 1x1 chroma; the
                                // low nibble minus 1 gives type 0 or 1.
                                jpegInfo.type = (byte)((src[markerIdx + offset + 1] & 0x0F) - 1);
                                jpegInfo.luma_table = src[markerIdx + offset + 2];
                            }
                            else if(src[markerIdx + offset] == 0x02)
                            {
                                if(src[markerIdx + offset + 1] != 0x11)
                                {
                                    Console.WriteLine("22");
                                    return false;
                                }

                                // The first chroma component to appear sets the chroma table.
                                if(jpegInfo.chroma_table == -1)
                                    jpegInfo.chroma_table = src[markerIdx + offset + 2];
                            }
                            else if(src[markerIdx + offset] == 0x03)
                            {
                                if(src[markerIdx + offset + 1] != 0x11)
                                {
                                    Console.WriteLine("33");
                                    return false;
                                }

                                if(jpegInfo.chroma_table == -1)
                                    jpegInfo.chroma_table = src[markerIdx + offset + 2];
                            }
                        }
                    }
                    break;

                /* sos */
                case 0xDA:
                    // The bytes from the SOS length field to the end, less the SOS segment, are
                    // scan data: with a 10000-byte copy, SOS length at idx 602 and secLength 12,
                    // payloadLength is 9386.
                    jpegInfo.payloadLength = (length - idx) - secLength;
                    // headerSize counts from the start of the caller's frame, so when nLength
                    // equals the array length it includes any prefix that was left out; the
                    // setters and fragmenters index frame.m_btFrame with it. With no prefix, the
                    // example gives 614.
                    jpegInfo.headerSize = (int)frame.nLength - jpegInfo.payloadLength;
                    return true;

                /* dri */
                case 0xDD:
                    // The interval follows DRI's two length bytes.
                    jpegInfo.dri = (short)((src[markerIdx + 2] << 8) | src[markerIdx + 3]);
                    break;
                case 0xDE:
                    break;
                case 0xDF:
                    break;

                /* app-0 ~ 15 */
                case 0xE0:

                case 0xE1:
                case 0xE2:
                case 0xE3:
                case 0xE4:
                case 0xE5:
                case 0xE6:
                case 0xE7:
                case 0xE8:
                case 0xE9:
                case 0xEA:
                case 0xEB:
                case 0xEC:
                case 0xED:
                case 0xEE:
                case 0xEF:

                case 0xF4:
                case 0xF5:
                case 0xF6:
                case 0xF7:
                case 0xF8:
                case 0xF9:
                case 0xFA:
                case 0xFB:
                case 0xFC:
                case 0xFD:
                case 0xFE:
                case 0xFF:
                default:
                    break;
                }

                // Every segment not handled above is skipped by its length.
                idx += secLength;
            }

            return false;
        }

        /// <summary>
        /// Fragments the scan data when a restart header is present. The first packet carries the
        /// 132-byte table and up to 1374 - 132 = 1242 data bytes, full packets carry 1374, and the
        /// last carries the rest; the fragment offset counts scan data only. For 3000 bytes: 1242
        /// at offset 0, 1374 at 1242, then 384 at 2616.
        /// </summary>
        private static void MakeRtpPkt(ref List<byte[]> MediaList, VideoFrame frame, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader, JPEG_INFO jpegInfo, JPEG_MAIN_HEADER jpegMainHeader, JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader, JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int payloadLen = jpegInfo.payloadLength;
            int offset = 0;
            int nSrcCopyIndex = jpegInfo.headerSize;
            bool bFirst = true;

            do 
            {
                byte[] src = null;

                if(bFirst)
                {
                    src = new byte[nRtpHeaderSize + nJPEGHeaderSize + nJpegQuantizationTableSize + Math.Min(payloadLen, nRtpPayloadSize - nJpegQuantizationTableSize)];

                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref src, nRtpHeaderSize + nJpegMainHeaderSize);
                    JpegQuantizationTableCopy(jpegQuantizationTable, ref src, nJpegMainHeaderSize + nJpegRestartMarkerHeaderSize + nRtpHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            nRtpHeaderSize + nJPEGHeaderSize + nJpegQuantizationTableSize, Math.Min(payloadLen, nRtpPayloadSize - nJpegQuantizationTableSize));

                    // These advance by 1242 even when less was copied; payloadLen then drops to
                    // zero or below, and the loop ends after this one packet.
                    nSrcCopyIndex += nRtpPayloadSize - nJpegQuantizationTableSize;
                    payloadLen -= nRtpPayloadSize - nJpegQuantizationTableSize;
                    offset += nRtpPayloadSize - nJpegQuantizationTableSize;
                    bFirst = false;
                }
                else if(payloadLen < nRtpPayloadSize)
                {
                    // Sized to the bytes still left, so the last packet is usually shorter than
                    // 1414.
                    src = new byte[payloadLen + nRtpHeaderSize + nJPEGHeaderSize];

                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref src, nRtpHeaderSize + nJpegMainHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            (nRtpHeaderSize + nJPEGHeaderSize), payloadLen);

                    // Drives payloadLen below zero, which ends the loop.
                    payloadLen -= nRtpPayloadSize;
                }
                else
                {
                    // A full 1414-byte packet carrying 1374 data bytes.
                    src = new byte[nRtpPackSize];
                    
                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    JpegRestartMarkerHeaderCopy(jpegRestartMarkerHeader, ref src, nRtpHeaderSize + nJpegMainHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            (nRtpHeaderSize + nJPEGHeaderSize), nRtpPayloadSize);

                    nSrcCopyIndex += nRtpPayloadSize;
                    offset += nRtpPayloadSize;
                    payloadLen -= nRtpPayloadSize;
                }

                MediaList.Add(src);
            } while(payloadLen > 0);
        }

        /// <summary>
        /// Fragments the same way without the 4-byte restart header, whose room goes to data: 1246
        /// bytes in the first packet and 1378 in each full one. For 3000 bytes: 1246 at offset 0,
        /// 1378 at 1246, then 376 at 2624.
        /// </summary>
        private static void MakeRtpPktType2(ref List<byte[]> MediaList, VideoFrame frame, ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader, JPEG_INFO jpegInfo, JPEG_MAIN_HEADER jpegMainHeader, JPEG_RESTART_MARKER_HEADER jpegRestartMarkerHeader,
            JPEG_QUANTIZATION_TABLE jpegQuantizationTable)
        {
            int payloadLen = jpegInfo.payloadLength;
            int offset = 0;
            int nSrcCopyIndex = jpegInfo.headerSize;
            bool bFirst = true;

            // 1456 - 42 - 28 - 8 = 1378, equal to nRtpPayloadSize + 4.
            int nSingleRTPPayloadSize = (nUdpPackSize - nUdpHeaderSize - nRtpHeaderSize - nJpegMainHeaderSize);
            do
            {
                byte[] src = null;

                if (bFirst)
                {
                    src = new byte[nRtpHeaderSize + nJpegMainHeaderSize + nJpegQuantizationTableSize + Math.Min(payloadLen, nRtpPayloadSize - nJpegQuantizationTableSize + nJpegRestartMarkerHeaderSize)];

                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    JpegQuantizationTableCopy(jpegQuantizationTable, ref src, nRtpHeaderSize + nJpegMainHeaderSize);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            nRtpHeaderSize + nJpegMainHeaderSize + nJpegQuantizationTableSize, Math.Min(payloadLen, nRtpPayloadSize - nJpegQuantizationTableSize + nJpegRestartMarkerHeaderSize));

                    nSrcCopyIndex += nRtpPayloadSize - nJpegQuantizationTableSize + nJpegRestartMarkerHeaderSize;
                    payloadLen -= nRtpPayloadSize - nJpegQuantizationTableSize + nJpegRestartMarkerHeaderSize;
                    offset += nRtpPayloadSize - nJpegQuantizationTableSize + nJpegRestartMarkerHeaderSize;
                    bFirst = false;
                }
                else if (payloadLen < nSingleRTPPayloadSize)
                {
                    src = new byte[payloadLen + nRtpHeaderSize + nJpegMainHeaderSize];

                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            (nRtpHeaderSize + nJpegMainHeaderSize), payloadLen);

                    payloadLen -= nSingleRTPPayloadSize;
                }
                else
                {
                    src = new byte[nRtpPackSize];

                    RtpHeaderCopy(ref rtpHeader, ref src);
                    JpegMainHeaderCopy(jpegMainHeader, ref src, offset);
                    Buffer.BlockCopy(frame.m_btFrame, nSrcCopyIndex, src,
                            (nRtpHeaderSize + nJpegMainHeaderSize), nRtpPayloadSize + nJpegRestartMarkerHeaderSize);

                    nSrcCopyIndex += nRtpPayloadSize + nJpegRestartMarkerHeaderSize;
                    offset += nSingleRTPPayloadSize;
                    payloadLen -= nSingleRTPPayloadSize;
                }

                MediaList.Add(src);
            } while (payloadLen > 0);
        }

        /// <summary>
        /// Marshals the header struct, takes its first 28 bytes, and swaps the listed multi-byte
        /// fields to network order; the other bytes keep machine order. Advancing the ref header's
        /// sequence number here gives each packet its own number, wrapping from 65535 to 0.
        /// </summary>
        private static void RtpHeaderCopy(ref RTP_STANDARD_HEADER_EX_REC_TIME rtpHeader, ref byte[] src)
        {
            byte[] btRtpHeader = new byte[nRtpHeaderSize];
            IntPtr ptrHeader = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RTP_STANDARD_HEADER_EX_REC_TIME)));
            Marshal.StructureToPtr(rtpHeader, ptrHeader, false);
            
            /* RTP Header Packet */
            Marshal.Copy(ptrHeader, btRtpHeader, 0, nRtpHeaderSize);
            Marshal.FreeHGlobal(ptrHeader);
            Buffer.BlockCopy(btRtpHeader, 0, src, 0, nRtpHeaderSize);

            RtpUtil.ConvertEndian(ref src, 2, 2); // nSeqNumber(ushort)
            RtpUtil.ConvertEndian(ref src, 4, 4); // nTimeStamp(uint)
            RtpUtil.ConvertEndian(ref src, 16, 4);
            RtpUtil.ConvertEndian(ref src, 26, 2); // nExtLength(ushort)

            /* Next sequence sequence number */
            rtpHeader.nSeqNumber++;
        }

        /// <summary>
        /// Writes the 8-byte main header at byte 28. On a little-endian machine, bytes 0 to 2 from
        /// BitConverter are the low three bytes, and reversing them puts the high byte first: 1242
        /// (0x0004DA) becomes 00 04 DA. Offsets of 2^24 or more lose their top byte.
        /// </summary>
        private static void JpegMainHeaderCopy(JPEG_MAIN_HEADER mainHeader, ref byte[] src, int fragmentOffset)
        {
            byte[] btFragOffset = BitConverter.GetBytes(fragmentOffset);
            Buffer.BlockCopy(btFragOffset, 0, mainHeader.nFragmentOffset, 0, 3);
            
            /* Little endian to Big endian */
            RtpUtil.ConvertEndian(ref mainHeader.nFragmentOffset, 0, 3);

            /* JPEG Main Header Packet */
            src[nRtpHeaderSize] = mainHeader.nTypeSpec;
            src[nRtpHeaderSize + 1] = mainHeader.nFragmentOffset[0];
            src[nRtpHeaderSize + 2] = mainHeader.nFragmentOffset[1];
            src[nRtpHeaderSize + 3] = mainHeader.nFragmentOffset[2];
            src[nRtpHeaderSize + 4] = mainHeader.nType;
            src[nRtpHeaderSize + 5] = mainHeader.nQ;
            src[nRtpHeaderSize + 6] = mainHeader.nWidth;
            src[nRtpHeaderSize + 7] = mainHeader.nHeight;
        }

        /// <summary>
        /// Copies the first 4 marshalled bytes and swaps only the first two into network order; a
        /// field set to 0xFFFF, as the restart count is, reads the same in either order.
        /// </summary>
        private static void JpegRestartMarkerHeaderCopy(JPEG_RESTART_MARKER_HEADER markerHeader, ref byte[] src, int start)
        {
            byte[] btRestartMarkerHeader = new byte[4];
            int length = 4;
            IntPtr ptrHeader = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(JPEG_RESTART_MARKER_HEADER)));
            Marshal.StructureToPtr(markerHeader, ptrHeader, false);

            /* JPEG Restart Marker Header Packet */
            Marshal.Copy(ptrHeader, btRestartMarkerHeader, 0, length);
            Marshal.FreeHGlobal(ptrHeader);
            
            /* Big endian to Little endian */
            RtpUtil.ConvertEndian(ref btRestartMarkerHeader, 0, 2);
            Buffer.BlockCopy(btRestartMarkerHeader, 0, src, start, length);
        }

        /// <summary>
        /// Writes MBZ, precision, and the length high byte first (128 becomes 00 80 on a
        /// little-endian machine), then exactly 128 table bytes, filling the 132-byte block.
        /// </summary>
        private static void JpegQuantizationTableCopy(JPEG_QUANTIZATION_TABLE quantizationTable, ref byte[] src, int start)
        {

            int nEnd = start + nJpegQuantizationTableSize;

            /* JPEG Quantization Header Packet */
            src[start] = quantizationTable.mbz;
            src[start + 1] = quantizationTable.precision;
            byte[] btLength = BitConverter.GetBytes(quantizationTable.length);
            src[start + 2] = btLength[1];
            src[start + 3] = btLength[0];
            
            for (int i = start + 4; i < nEnd; i++)
                src[i] = quantizationTable.table[i - (start + 4)];
        }

        #endregion
    }
}
