/*
 * Writes debug messages to standard error. The three-argument overload prefixes the level in
 * brackets and ignores the sender.
 */
using System;

namespace LogLib
{
    public class LogManager
    {
        public static void OutputDebugString(string strMessage)
        {
            Console.Error.WriteLine(strMessage);
        }

        public static void OutputDebugString(int nLevel, object sender, string strMessage)
        {
            OutputDebugString(string.Format("[{0}] {1}", nLevel, strMessage));
        }
    }
}
