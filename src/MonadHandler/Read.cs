/*
 * Head of the parser chain called by Send: "read" yields a zeroed six-byte request that Send fills
 * with header and CRC, expecting a 14-byte reply; other words pass on to Write.
 */
using System;

namespace MonadHandler
{
    class Read
    {
        static string CmdWord = "read";
        public static byte[] ParseCommand(string word, string paras, out bool parseok, out int responseLength, ref string message)
        {
            if (CmdWord.Equals(word))
            {
                byte[] data = new byte[6];
                parseok = true;
                responseLength = 14;
                return data;
            }
            else
            {
                return Write.ParseCommand(word, paras, out parseok, out responseLength, ref message);
            }
        }
    }
}
