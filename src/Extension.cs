/*
 * Converts any object to a requested type without throwing. Null or DBNull gives an empty string
 * for string targets and the type's default otherwise. Any conversion failure or unsupported
 * target also returns the default. Numeric, string, bool, IPAddress, DateTime and TimeSpan targets
 * each have their own branch working from the value's ToString text.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;

namespace PJT_C_U
{
    internal static class Extension
    {
        public static T To<T>(this object value)
        {
            try
            {
                if (value == null || value == DBNull.Value)
                {
                    if (typeof(T) == typeof(string))
                    {
                        value = string.Empty;
                    }
                    else
                    {
                        value = default(T);
                    }

                    return (T)value;
                }

                // Commas are stripped first, so "1,234" becomes 1234; text that still fails, such
                // as "abc", reaches the catch and returns 0.
                if (typeof(T) == typeof(short) ||
                    typeof(T) == typeof(int) ||
                    typeof(T) == typeof(long) ||
                    typeof(T) == typeof(ushort) ||
                    typeof(T) == typeof(uint) ||
                    typeof(T) == typeof(ulong) ||
                    typeof(T) == typeof(float) ||
                    typeof(T) == typeof(double) ||
                    typeof(T) == typeof(decimal))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                    value = (T)converter.ConvertFromString(value.ToString().Replace(",", ""));
                }
                else if (typeof(T) == typeof(string))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                    value = (T)converter.ConvertFromString(value.ToString());
                }
                else if (typeof(T) == typeof(bool))
                {
                    // Only "0" or "false" in any letter case give false; any other text, including
                    // "no" or an empty string, gives true.
                    if (value.ToString() == "0" || value.ToString().ToUpper() == "FALSE")
                        value = false;
                    else
                        value = true;
                }
                else if (typeof(T) == typeof(IPAddress))
                {
                    value = IPAddress.Parse(value.ToString());
                }
                else if (typeof(T) == typeof(DateTime))
                {
                    // Compact timestamps are expanded before parsing: 8 characters are read as
                    // yyyyMMdd and 14 as yyyyMMddHHmmss, the same layout as Global.DateFormat. Any
                    // other length goes to DateTime.Parse unchanged.
                    if (value.ToString().Length == 8)
                    {
                        value = DateTime.Parse(string.Format("{0}-{1}-{2}",
                            value.ToString().Substring(0, 4), value.ToString().Substring(4, 2), value.ToString().Substring(6, 2)));
                    }
                    else if (value.ToString().Length == 14)
                    {
                        value = DateTime.Parse(string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                            value.ToString().Substring(0, 4), value.ToString().Substring(4, 2), value.ToString().Substring(6, 2),
                            value.ToString().Substring(8, 2), value.ToString().Substring(10, 2), value.ToString().Substring(12, 2)));
                    }
                    else
                    {
                        value = DateTime.Parse(value.ToString());
                    }
                }
                else if (typeof(T) == typeof(TimeSpan))
                {
                    value = TimeSpan.Parse(value.ToString());
                }
                else
                {
                    // Target types without a branch, such as Guid, return their default rather
                    // than attempting a cast.
                    value = default(T);
                    return (T)value;
                }

                return (T)value;
            }
            catch
            {
                // Every parse error, including bad IP addresses or time spans, ends here as
                // default(T), so callers cannot tell a failed conversion from a real zero.
                value = default(T);
                return (T)value;
            }
        }
    }
}
