/*
 * Records where one H.264 or H.265 NAL unit lies in a frame buffer, as inclusive start and end
 * byte indexes plus its type. The H.265 form also keeps its own copy of the two-byte NAL unit
 * header, and gives the offsets of that header and of the data after it.
 */
using System;
using System.Runtime.InteropServices;

using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- Nal Unit Class
    //*****************************************************************************
    public class NALUnit
    {
        uint                m_StartIndex;
        uint                m_EndIndex;
        NAL_TYPE            m_NalType;

        public NALUnit(uint startIndex, uint endIndex, NAL_TYPE NALtype)
        {
            m_StartIndex                    = startIndex;
            m_EndIndex                      = endIndex;
            m_NalType                       = NALtype;
        }

        /// <summary>
        /// Settable because GetNalUnitList in RTPH264 adds each unit with End 0 and sets End once
        /// the next start code is found.
        /// </summary>
        public uint Start
        {
            get { return  m_StartIndex; }
            set { m_StartIndex = value; }
        }

        public uint End
        {
            get { return  m_EndIndex; }
            set { m_EndIndex = value; }
        }

        /// <summary>
        /// Both ends count, so Start 4 and End 9 give 6; with End below Start the unsigned
        /// subtraction wraps to a large value.
        /// </summary>
        public uint Length
        {
            get { return  m_EndIndex - m_StartIndex + 1; }
        }

        public NAL_TYPE TYPE
        {
            get { return  m_NalType; }
        }

    }

    //*****************************************************************************
    // -- Nal Unit H265 Class
    //*****************************************************************************
    public class H265NALUnit
    {
        uint                                m_StartIndex;
        uint                                m_EndIndex;
        H265_NAL_UNIT_TYPE                  m_NalType;

        /// <summary>
        /// Affects only interop marshalling, where it lays the header out as two inline bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        byte[]          m_NalUnitHeader;

        public H265NALUnit(uint startIndex, uint endIndex, H265_NAL_UNIT_TYPE NALtype, byte[] NalUnitHeader)
        {
            m_StartIndex                    = startIndex;
            m_EndIndex                      = endIndex;
            m_NalType                       = NALtype;
            // Copying makes later changes to the caller's array leave this header alone;
            // Array.Copy throws if NalUnitHeader has fewer than two bytes.
            m_NalUnitHeader                 = new byte[2];
            Array.Copy(NalUnitHeader, m_NalUnitHeader, 2);
        }

        public uint Start
        {
            get { return  m_StartIndex; }
            set { m_StartIndex = value; }
        }

        public uint End
        {
            get { return  m_EndIndex; }
            set { m_EndIndex = value; }
        }

        public uint Length
        {
            get { return  m_EndIndex - m_StartIndex + 1; }
        }

        public H265_NAL_UNIT_TYPE TYPE
        {
            get { return  m_NalType; }
        }

        /// <summary>
        /// Returns the stored array itself, so writes through it change this unit's header.
        /// </summary>
        public byte[] NalUnitHeader
        {
            get { return m_NalUnitHeader; }
        }

        public UInt32 StartNALUnitHeader
        {
            get { return m_StartIndex; }
        }

        /// <summary>
        /// With Start 100 the header is bytes 100 and 101 and the data begins at 102.
        /// </summary>
        public UInt32 StartNALUnitData
        {
            get { return m_StartIndex + 2; }
        }

        public UInt32 EndNALUnitHeader
        {
            get { return m_StartIndex + 1; }
        }

    }
}
