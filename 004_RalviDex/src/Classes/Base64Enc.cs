/*
 * Turns strings into Base64 text over their UTF-16 bytes and back, with decoding handing back its
 * input when that input is not valid Base64; both methods hold intermediate values in shared
 * static fields.
 */
using System;
using System.Text;

namespace RalviDex.Classes
{
    public static class Base64Enc
    {
        static byte[] bytes;
        static byte[] data;
        static string base64string;

        public static string EncrytedString(string str)
        {
            // Each character takes two bytes, so "A" becomes 41 00 and encodes as "QQA=".
            bytes = Encoding.Unicode.GetBytes(str);
            base64string = Convert.ToBase64String(bytes);
            return base64string;
        }

        public static string DecrytedString(string str)
        {

            try 
            {
                data = Convert.FromBase64String(str);
                base64string = Encoding.Unicode.GetString(data, 0, data.Length);
                return base64string;
            } 
            catch 
            {
                // Input that is not valid Base64, such as "abc", comes back unchanged.
                return str;
            }
        }
    }
}
