using System;
using System.Text;

namespace com.sap.nw.nwbc.util
{
    public static class Extensions
    {
        /// <summary>
        /// Not null and not empty.
        /// </summary>
        public static bool IsSet(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Replaces every match of oldValue under the comparison.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            StringBuilder result = new StringBuilder();
            int start = 0;
            int match;
            while ((match = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(value, start, match - start).Append(newValue);
                start = match + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }

        /// <summary>
        /// All bits of flag are set in flags.
        /// </summary>
        public static bool IsFlagSet(this uint flags, Enum flag)
        {
            uint bits = Convert.ToUInt32(flag);
            return (flags & bits) == bits;
        }
    }
}
