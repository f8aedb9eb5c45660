/*
 * Second link of the parser chain: "write" yields a six-byte request expecting a 14-byte reply,
 * and other words pass on to SetTemp. Send then overwrites bytes 0 to 2 and writes the CRC into
 * bytes 4 and 5.
 */
using System;

namespace MonadHandler
{
    class Write
    {
        static string CmdWord = "write";
        public static byte[] ParseCommand(string word, string paras, out bool parseok, out int responseLength, ref string message)
        {
            if (CmdWord.Equals(word))
            {
                byte[] data = new byte[6];
                data[0] = 111;
                data[1] = 32;
                parseok = true;
                responseLength = 14;
                return data;
            }
            else
            {
                return SetTemp.ParseCommand(word, paras, out parseok, out responseLength, ref message);
            }
        }
    }
}
