/*
 * Wraps a native audio codec library through P/Invoke and adds two lookups used when preparing
 * audio for it. DEC_CreateAudio returns an IntPtr handle of the same kind that DEC_DecodeAudio,
 * DEC_EncodeAudio and DEC_Release take as their first argument. The decode and encode calls work
 * on unmanaged buffers passed as IntPtr and report how many bytes they wrote through a ref length.
 * AudioCodecConv turns a CODEC_TYPE into an integer codec ID, and Get_AAC_SampleFrequency turns a
 * frame's AAC sampling-frequency index into a rate in Hz.
 */
using System;
using System.Runtime.InteropServices;
using CommonLib;

namespace RTPLib
{
    public class AudioTranscoder
    {
        private IntPtr m_pADecID = IntPtr.Zero;
        private IntPtr m_pAEncID = IntPtr.Zero;
        private CODEC_TYPE m_DecCodecAudio;
        private int m_nBitrate = 0;
        private byte[] m_btTmpDecFrame;
        private byte[] m_btTmpEncFrame;

        #region 수정된 부분
        /// <summary>
        /// All four entry points are declared Cdecl, which must match how the native library
        /// exports them or the stack is left unbalanced after each call. The output length
        /// arguments are ref so the native side can write the produced byte count back.
        /// </summary>
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DEC_CreateAudio(Int32 nDecType);
        // COMMON LIB
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DEC_Release(IntPtr hDecID);

        // DECODER AUDIO
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DEC_DecodeAudio(IntPtr hDecID, Int32 nKbps, Int32 nHz, IntPtr pInBuf, Int32 nInLength, IntPtr pOutBuf, ref Int32 pnOutLength);

        // ENCODER AUDIO
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DEC_EncodeAudio(IntPtr hDecID, IntPtr pInBuf, int nInLength, IntPtr pOutBuf, ref Int32 pnOutLength);
        #endregion

        public AudioTranscoder()
        {
        }


        /// <summary>
        /// Maps a CODEC_TYPE to the integer codec ID expected on the native side by a plain switch
        /// with no other state.
        /// </summary>
        public int AudioCodecConv(CODEC_TYPE nCodecType)
        {
            switch (nCodecType)
            {
                case CODEC_TYPE.CDC_AUDIO_LINEAR8:
                    return 0x00001000;
                case CODEC_TYPE.CDC_AUDIO_G729:
                    return 0x00001000;
                case CODEC_TYPE.CDC_AUDIO_AAC_LATM:
                    return 0x00001001;
                case CODEC_TYPE.CDC_AUDIO_AAC:
                    return 0x00001002;
                case CODEC_TYPE.CDC_AUDIO_LINEAR16:
                    return 0x00001003;
                case CODEC_TYPE.CDC_AUDIO_AMR_MB:
                    return 0x00001006;
                case CODEC_TYPE.CDC_AUDIO_MP3:
                    return 0x00001004;
                case CODEC_TYPE.CDC_AUDIO_DVI4_8K:
                    return 0x00001007;
                case CODEC_TYPE.CDC_AUDIO_PCMA:
                    return 0x00001008;
                case CODEC_TYPE.CDC_AUDIO_PCMU:
                    return 0x00001009;
                case CODEC_TYPE.CDC_AUDIO_DVI4_16K:
                    return 0x0000100A;
                case CODEC_TYPE.CDC_AUDIO_G726:
                    return 0x0000100D;
                case CODEC_TYPE.CDC_AUDIO_AMR_NB:
                    return 0x00001006;
                case CODEC_TYPE.CDC_AUDIO_G722:
                    return 0x00001005;
                // Any CODEC_TYPE not listed above falls through to here and gives 0.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Maps the AAC sampling-frequency index in frame.m_nSampling to Hz. For example, index 4
        /// gives 44100 and index 11 gives 8000.
        /// </summary>
        private int Get_AAC_SampleFrequency(AudioFrame frame)
        {
            switch (frame.m_nSampling)
            {
                case 0:
                    return 96000;
                case 1:
                    return 88200;
                case 2:
                    return 64000;
                case 3:
                    return 48000;
                case 4:
                    return 44100;
                case 5:
                    return 32000;
                case 6:
                    return 24000;
                case 7:
                    return 22050;
                case 8:
                    return 16000;
                case 9:
                    return 12000;
                case 10:
                    return 11025;
                case 11:
                    return 8000;
                case 12:
                    return 7350;
                // Indexes 13 to 15, and any value outside 0 to 15, give 0, so a 0 result means the
                // index names no usable rate.
                case 13:
                    return 0;
                case 14:
                    return 0;
                case 15:
                    return 0;
                default:
                    return 0;
            }
        }
    }
}
