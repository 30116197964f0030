/*
 * Small helpers for the hex-file code: reading a file's lines, checking for null or empty arrays,
 * turning a StringCollection into an array, adding strings without duplicates, and parsing hex
 * text into bytes.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Globalization;

namespace IntelHexFormat
{
    internal static class Fn
    {
        /// <summary>
        /// Any exception, such as a missing file, yields null.
        /// </summary>
        public static string[] ReadAllLines(string filepath)
        {
            string[] lines = null;
            try
            {
                lines = File.ReadAllLines(filepath);
            }
            catch
            {
            }
            return lines;
        }

        public static bool ArrayIsNullOrEmpty(Array ary)
            => (ary == null || ary.Length == 0);


        /// <summary>
        /// A null or empty collection gives null, not an empty array.
        /// </summary>
        public static string[] ScToArray(StringCollection sc)
        {
            string[] aryStr = null;
            if (sc != null && 0 < sc.Count)
            {
                aryStr = new string[sc.Count];
                sc.CopyTo(aryStr, 0);
            }
            return aryStr;
        }
        /// <summary>
        /// Returns false and adds nothing when the collection is null or already holds the string.
        /// </summary>
        public static bool SafeScAdd(StringCollection sc, string str)
        {
            if (sc == null || sc.Contains(str))
                return false;
            sc.Add(str);

            return true;
        }

        /// <summary>
        /// Two characters per byte, so "0A1F" gives {0x0A, 0x1F}. An odd trailing character is
        /// dropped, a single character gives null, and non-hex text throws from byte.Parse.
        /// </summary>
        public static byte[] HexStringToByteArray(string sHex)
        {
            if (string.IsNullOrEmpty(sHex))
                return null;

            int length = sHex.Length / 2;
            if (length == 0)
                return null;

            var array = new byte[length];
            for (int i = 0; i < length; i++)
            {
                array[i] = byte.Parse(sHex.Substring(i*2, 2), NumberStyles.HexNumber);
            }
            return array;
        }
    }
}
