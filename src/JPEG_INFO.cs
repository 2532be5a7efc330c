/*
 * Holds what the MJPEG packetizer reads from a JPEG's frame and scan headers: sampling type, size,
 * restart interval, table ids, and where the scan data starts and how long it is.
 */
using System;

using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- JPEG_INFO Persistence class
    //*****************************************************************************
    public class JPEG_INFO
    {
        public byte precision;
		public byte type;
        public int width;
        public int height;
        public byte components;
        public int luma_table;
        public int chroma_table;
        public Int16 dri;
        public int headerSize;
        public int payloadLength;        
        public byte[][] quantTable;

		public JPEG_INFO()
		{			
			// Sixteen 64-byte slots, one for each value a 4-bit table id can take.
			quantTable = new byte[16][];
			
			for(int i = 0; i < 16; i++)
				quantTable[i] = new byte[64];
		}
    }
}
