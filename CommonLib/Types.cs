namespace CommonLib
{
    public enum FRAME_TYPE
    {
        IFRAME = 0,
        I_FRAME = IFRAME,
        PFRAME = 1,
    }

    public enum CODEC_TYPE
    {
        CDC_AUDIO_LINEAR8,
        CDC_AUDIO_LINEAR16,
        CDC_AUDIO_G729,
        CDC_AUDIO_G722,
        CDC_AUDIO_G726,
        CDC_AUDIO_PCMA,
        CDC_AUDIO_PCMU,
        CDC_AUDIO_DVI4_8K,
        CDC_AUDIO_DVI4_16K,
        CDC_AUDIO_AAC,
        CDC_AUDIO_AAC_LATM,
        CDC_AUDIO_MP3,
        CDC_AUDIO_AMR_MB,
        CDC_AUDIO_AMR_NB,
    }

    /// <summary>
    /// H.264 NAL header bytes (forbidden bit, NRI and type) as they follow a start code.
    /// </summary>
    public enum NAL_TYPE : byte
    {
        SEI         = 0x06,
        FU_A        = 0x1C,
        SPS         = 0x67,
        SPS_1       = 0x27,
        PPS         = 0x68,
        PPS_1       = 0x28,
        I_SLICE     = 0x65,
        I_SLICE_1   = 0x45,
        I_SLICE_2   = 0x25,
        P_SLICE     = 0x61,
        P_SLICE_1   = 0x41,
        P_SLICE_2   = 0x21,
    }

    /// <summary>
    /// The 6-bit H.265 NAL unit type.
    /// </summary>
    public enum H265_NAL_UNIT_TYPE : byte
    {
        NAL_IDR_W_RADL  = 19,
        NAL_IDR_N_LP    = 20,
    }
}
