using System.Runtime.InteropServices;

namespace CommonLib.Network
{
    /// <summary>
    /// The RTP header with an extension of 32-bit words, marshalled as it stands.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CS_RTP_HEADER_PACKET
    {
        public ushort nRTPHead;
        public ushort nSeqNumber;
        public uint nTimeStamp;
        public uint nSyncSrcID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] bExtProfile;
        public ushort nExtLength;
        public uint nExtention1;
        public uint nExtention2;
        public uint nExtention3;
        public uint nExtention5;
        public uint nExtention6;
    }
}
