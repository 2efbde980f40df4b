/*
 * Splits a string into exactly ten trimmed pieces: extra pieces are dropped and missing ones
 * become empty strings, e.g. "a , b" on ',' gives "a", "b" and eight "", so indexing 0 to 9 never
 * throws.
 */
using UnityEngine;

namespace jalledex.basicIC10Compiler.FileControllers
{
    internal static class StringExtensions
    {
        public static string[] SafeSplit(this string _input, char _separator)
        {             
            return SafeSplit(_input, _separator.ToString());
        }
        public static string[] SafeSplit(this string _input, string _separator)
        {            
            string[] output = new string[10];
            int index = 0;
            foreach (string element in _input.Split(_separator, System.StringSplitOptions.None))
            {
                if (index < 10)
                {
                    output[index++] = element.Trim();
                }
            }
            while (index < 10)
            {
                output[index++] = "";
            }
            return output;
        }
    }
}
