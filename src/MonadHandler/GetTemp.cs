/*
 * Last link of the parser chain: "gettemp" yields an 11-byte request, whose final two bytes Send
 * fills with the CRC, and expects a 14-byte reply; any other word ends the chain with parseok
 * false and null.
 */
using System;

namespace MonadHandler
{
    class GetTemp
    {
        static string CmdWord = "gettemp";
        public static byte[] ParseCommand(string word, string paras, out bool parseok, out int responseLength, ref string message)
        {
            if (CmdWord.Equals(word))
            {
                byte[] data = new byte[11];
                data[3] = 0x10;
                data[5] = 0x03;
                data[6] = 0x01;
                data[7] = 0x01;
                data[8] = 0x06;
                responseLength = 14;
                parseok = true;
                return data;
            }
            else
            {
                parseok = false;
                responseLength = 0;
                return null;
            }
        }
    }
}
