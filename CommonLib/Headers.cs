using System.Runtime.InteropServices;

namespace CommonLib
{
    /// <summary>
    /// The 12-byte RTP header as marshalled: the callers swap the multi-byte fields they need in
    /// network order after the copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RTP_STANDARD_HEADER
    {
        public ushort nRTPHead;
        public ushort nSeqNumber;
        public uint nTimeStamp;
        public uint nSyncSrcID;
    }

    /// <summary>
    /// The RTP header with a 16-byte extension: profile, length, recording time and time zone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RTP_STANDARD_HEADER_EX_REC_TIME
    {
        public ushort nRTPHead;
        public ushort nSeqNumber;
        public uint nTimeStamp;
        public uint nSyncSrcID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] bExtProfile;
        public ushort nExtLength;
        public uint nRecTime;
        public uint padding1;
        public ushort padding2;
        public short timezone;
    }

    /// <summary>
    /// RTP/JPEG main header (RFC 2435): nFragmentOffset holds 3 bytes.
    /// </summary>
    public struct JPEG_MAIN_HEADER
    {
        public byte nTypeSpec;
        public byte[] nFragmentOffset;
        public byte nType;
        public byte nQ;
        public byte nWidth;
        public byte nHeight;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct JPEG_RESTART_MARKER_HEADER
    {
        public ushort nRestartInterval;
        public ushort nFLRestartCount;
    }

    public struct JPEG_QUANTIZATION_TABLE
    {
        public byte mbz;
        public byte precision;
        public ushort length;
        public byte[] table;
    }
}
