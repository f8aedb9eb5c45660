/*
 * Third link of the parser chain: "settemp" encodes a whole-degree target, optionally flagged by a
 * second token "start", into a 13-byte request; other words pass on to GetTemp.
 */
using System;

namespace MonadHandler
{
    class SetTemp
    {
        static string CmdWord = "settemp";
        public static byte[] ParseCommand(string word, string paras, out bool parseok, out int responseLength, ref string message)
        {
            if (CmdWord.Equals(word))
            {
                string[] ps = paras.Split(' ');
                int val;
                int.TryParse(ps[0], out val);
                val += 100;
                // The offset value must lie from 1 to 299, so targets from -99 to 199 are
                // accepted; an unparsable first token counts as 0.
                if (val <= 0 || val >= 300)
                {
                    parseok = false;
                    message = "Error temperature range.";
                    responseLength = 0;
                    return null;
                }
                else
                {
                    // Example: "25 start" gives 125 * 100 = 12500, plus 32768 = 45268, stored as
                    // bytes 176 and 212; the largest value, 62668, still fits in 16 bits.
                    val *= 100;
                    if (ps.Length > 1 && ps[1].Equals("start")) val += 32768;
                    byte[] data = new byte[13];
                    data[3] = 0x11;
                    data[5] = 0x05;
                    data[6] = 0x01;
                    data[7] = 0x01;
                    data[8] = 0x1a;
                    data[9] = (byte)(val / 256);
                    data[10] = (byte)(val % 256);
                    responseLength = 14;
                    parseok = true;
                    return data;
                }
            }
            else
            {
                return GetTemp.ParseCommand(word, paras, out parseok, out responseLength, ref message);
            }
        }
    }
}
