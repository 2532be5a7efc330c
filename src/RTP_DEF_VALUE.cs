/*
 * Holds the number of seconds between the NTP and Unix epochs, which GetMJPEG adds to the record
 * time it puts in the RTP header extension.
 */
using System;

using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- RTP_DEF_VALUE class
    //*****************************************************************************
    public class RTP_DEF_VALUE
    {
        public static readonly UInt32 NTP_VALUE     = 2208988800;
    }
}
