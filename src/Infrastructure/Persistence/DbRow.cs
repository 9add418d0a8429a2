/*
 * Coerces loosely typed values from a row dictionary into long, int, ulong, float, string, bool or
 * a nullable timestamp. Each reader returns a default (0, empty string, false or null) for a
 * missing key, null or DBNull instead of throwing. Int and Bool build on Long, and Timestamp falls
 * back to it for values that are not DateTime or DateTimeOffset.
 */
using System.Globalization;

namespace EvdaNix.Api.Infrastructure.Persistence
{
    internal static class DbRow
    {
        /// <summary>
        /// Lets callers tell a stored zero or empty string from an absent column, since the other
        /// readers map both to their default.
        /// </summary>
        public static bool Has(IDictionary<string, object> row, string key)
        {
            return row.TryGetValue(key, out var value) && value is not null && value is not DBNull;
        }

        public static long Long(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return 0;
            }

            // A ulong above long.MaxValue clamps instead of wrapping, and fractions truncate
            // toward zero (2.9 gives 2, -2.9 gives -2). A bool gives 1 or 0, and a DateTime is
            // read as UTC and turned into Unix seconds. A string must be an invariant-culture
            // integer, so "12.5" gives 0.
            return value switch
            {
                long l => l,
                int i => i,
                uint u => u,
                ulong ul => unchecked((long)Math.Min(ul, long.MaxValue)),
                short s => s,
                ushort us => us,
                sbyte sb => sb,
                byte b => b,
                bool bo => bo ? 1 : 0,
                float f => (long)f,
                double d => (long)d,
                decimal m => (long)m,
                DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeSeconds(),
                string str => long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0,
                _ => 0
            };
        }

        public static int Int(IDictionary<string, object> row, string key)
        {
            var value = Long(row, key);
            // Clamps rather than dropping high bits: 3000000000 becomes int.MaxValue, not a
            // negative number.
            return value > int.MaxValue
                ? int.MaxValue
                : value < int.MinValue ? int.MinValue : (int)value;
        }

        public static ulong ULong(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return 0;
            }

            // Negatives clamp to 0, so -5 reads as 0 rather than wrapping to a huge value; there
            // is no bool or DateTime arm, so those types read as 0.
            return value switch
            {
                ulong ul => ul,
                long l => unchecked((ulong)Math.Max(0L, l)),
                uint u => u,
                int i => unchecked((ulong)Math.Max(0L, i)),
                ushort us => us,
                short s => unchecked((ulong)Math.Max(0L, s)),
                byte b => b,
                sbyte sb => unchecked((ulong)Math.Max(0L, sb)),
                float f => f < 0 ? 0UL : (ulong)f,
                double d => d < 0 ? 0UL : (ulong)d,
                decimal m => m < 0 ? 0UL : (ulong)m,
                string str => ulong.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0UL,
                _ => 0UL
            };
        }

        public static float Float(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return 0f;
            }

            // Integers widen to float with possible precision loss, for example 16777217 reads as
            // 16777216; strings parse with invariant culture, so "1.5" works under any locale.
            return value switch
            {
                float f => f,
                double d => (float)d,
                decimal m => (float)m,
                long l => l,
                int i => i,
                uint u => u,
                ulong ul => ul,
                short s => s,
                ushort us => us,
                sbyte sb => sb,
                byte b => b,
                string str => float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f,
                _ => 0f
            };
        }

        public static string Str(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return string.Empty;
            }

            // Non-string values are formatted with invariant culture, so a double 1.5 becomes
            // "1.5", never "1,5".
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static bool Bool(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return false;
            }

            if (value is bool b)
            {
                return b;
            }

            if (value is string s)
            {
                // Only an empty string, "0" or "false" in any letter case are false; "no", or
                // "false " with a trailing space, counts as true.
                return s.Length > 0 && !s.Equals("0", StringComparison.Ordinal) && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
            }

            // Other types go through Long's coercion, so an integer 2 is true and a value Long
            // cannot convert is false.
            return Long(row, key) != 0;
        }

        /// <summary>Returns null when the column is NULL or not a valid timestamp.</summary>
        public static DateTimeOffset? Timestamp(IDictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null || value is DBNull)
            {
                return null;
            }

            if (value is DateTime dt)
            {
                // The default DateTime value means no timestamp; other values are assumed to be
                // UTC whatever their Kind, so a Local value is relabelled, not converted.
                return dt == default(DateTime)
                    ? null
                    : new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
            }

            if (value is DateTimeOffset dto)
            {
                return dto == default ? null : dto;
            }

            var seconds = Long(row, key);
            if (seconds <= 0)
            {
                return null;
            }

            // Values this large are treated as milliseconds
            if (seconds > 100_000_000_000L)
            {
                // For example 1700000000000 becomes 1700000000; values of 100000000000 and below
                // stay as seconds.
                seconds /= 1000L;
            }

            // Seconds outside DateTimeOffset's range make FromUnixTimeSeconds throw; that case is
            // reported as null.
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
