/*
 * Reverses a run of bytes in place, switching a multi-byte field between little- and big-endian
 * order.
 */
using CommonLib;
using CommonLib.Network;

namespace RTPLib
{
    //*****************************************************************************
    // -- RtpUtil Persistence class
    //*****************************************************************************
    public class RtpUtil
    {
        /// <summary>
        /// Works through a temporary copy, so [12 34 56] at startIndex becomes [56 34 12]; a length
        /// of 0 or 1 leaves src unchanged.
        /// </summary>
        public static void ConvertEndian(ref byte[] src, int startIndex, int length)
        {
            if (length > 1)
            {
                byte[] msb = new byte[length];         

                for (int i = 0; i < length; i++)
                {
                    msb[i] = src[startIndex + length - 1 - i];
                }

                for (int i = 0; i < length; i++)
                {
                    src[startIndex + i] = msb[i];
                }
            }           
        }

    }
}
