/*
 * Converts loosely typed values, such as database fields, to simple types and returns 0, false,
 * Guid.Empty, DateTime.MinValue or null when conversion fails. Text is parsed with the invariant
 * culture. SafeBoolean, SafeLong and SafeDouble build on SafeDecimal, while SafeGuid and
 * SafeDateTime parse the output of SafeString.
 */
using System;
using System.Globalization;

namespace ValraLin.FrameWork
{
    /// <summary>
    /// Safe conversions of database and loosely typed values: null, DBNull or text that does not
    /// parse give the type's empty value instead of an exception.
    /// </summary>
    public static class General
    {
        private static bool IsEmpty(object value) => value == null || value is DBNull;

        public static string SafeString(this object value)
        {
            if (IsEmpty(value))
                return string.Empty;
            // IFormattable values use the invariant culture, so 12.5m gives "12.5" whatever the
            // current culture is.
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        public static int SafeInt(this object value)
        {
            if (IsEmpty(value))
                return 0;
            if (value is bool b)
                return b ? 1 : 0;
            if (value is string s)
                return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
            try
            {
                // Convert.ToInt32 rounds to even, so 2.5m gives 2 and 3.5m gives 4; values outside
                // int's range or that cannot be converted throw and give 0.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool SafeBoolean(this object value)
        {
            if (IsEmpty(value))
                return false;
            if (value is bool b)
                return b;
            if (value is string s)
                return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            // Any other value is true when it is numerically nonzero, such as 0.5m; values
            // SafeDecimal cannot convert count as 0 and give false.
            return value.SafeDecimal() != 0;
        }

        public static Guid SafeGuid(this object value)
        {
            if (value is Guid g)
                return g;
            // Byte arrays of any other length fall through to SafeString, which gives the array's
            // type name, so the result is Guid.Empty.
            if (value is byte[] bytes && bytes.Length == 16)
                return new Guid(bytes);
            return Guid.TryParse(value.SafeString(), out var parsed) ? parsed : Guid.Empty;
        }

        public static DateTime SafeDateTime(this object value)
        {
            if (value is DateTime d)
                return d;
            return DateTime.TryParse(value.SafeString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue;
        }

        public static decimal SafeDecimal(this object value)
        {
            if (IsEmpty(value))
                return 0;
            if (value is string s)
                return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            try
            {
                // A double that is NaN or outside decimal's range makes Convert throw, which gives
                // 0.
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The cast truncates toward zero: 7.9 gives 7 and -7.9 gives -7.
        /// </summary>
        public static long SafeLong(this object value) => (long)value.SafeDecimal();

        /// <summary>
        /// A double is returned unchanged, so NaN and values beyond decimal's range survive; every
        /// other value passes through SafeDecimal.
        /// </summary>
        public static double SafeDouble(this object value) => value is double d ? d : (double)value.SafeDecimal();

        /// <summary>
        /// Anything that is not a byte[], DBNull included, gives null.
        /// </summary>
        public static byte[] SafeByteArray(this object value) => value as byte[];

        public static bool EqualCi(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string DQuoted(string value) => "\"" + value + "\"";
    }
}
