using System;
using System.Collections.Generic;

namespace CommonLib
{
    //*****************************************************************************
    // -- MediaObj class : one stream's frames, handed to the RTP packetizers
    //*****************************************************************************
    public class MediaObj
    {
        /// <summary>
        /// The stream's id. The packetizers use it as the SSRC, plus 1000 for audio.
        /// </summary>
        public uint m_nMediaID;
        public List<MEDIA_FRAME> m_lstFrame = new List<MEDIA_FRAME>();
    }

    //*****************************************************************************
    // -- MEDIA_FRAME class : what video and audio frames share
    //*****************************************************************************
    public class MEDIA_FRAME
    {
        public byte[] m_btFrame;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public uint m_nTimeStamp;
    }

    //*****************************************************************************
    // -- VideoFrame class
    //*****************************************************************************
    public class VideoFrame : MEDIA_FRAME
    {
        public FRAME_TYPE m_nFrameType;
        public int m_nWidth;
        public int m_nHeight;
        public int m_nCodecType;    // 0 : JPEG, 1 : MPEG4, 2 : H263, 3 : H264
        public DateTime m_tRecTime;

        public int nLength
        {
            get { return m_btFrame.Length; }
        }
    }

    //*****************************************************************************
    // -- AudioFrame class
    //*****************************************************************************
    public class AudioFrame : MEDIA_FRAME
    {
        /// <summary>
        /// AAC sampling-frequency index.
        /// </summary>
        public int m_nSampling;
    }
}
