using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FENREVIA.Framework.Backend.Utils
{
    public static class MySqlUtils
    {
        /// <summary>
        /// Matches one backslash or double quote. The evaluator puts a backslash in front, so a"b\c
        /// becomes a\"b\\c before the outer quotes are added.
        /// </summary>
        private static Regex _StringEscapeRegex = new Regex("[\\\\\"]", RegexOptions.Compiled);
        private static MatchEvaluator _StringEscapeEvaluator = delegate (Match s)
        {
            return $"\\{s}";
        };

        /// <summary>
        /// Format Value to MySql DataType format
        /// </summary>
        /// <remarks>
        /// Reference: https://dev.mysql.com/doc/refman/8.0/en/data-types.html
        /// </remarks>
        public static string FormatValue(this object value, string arraySeparator = ",")
        {
            // All three null forms give the bare keyword NULL, never a quoted string.
            if (value == null || value is DBNull || value is JsonElement { ValueKind: JsonValueKind.Null })
            {
                return "NULL";
            }

            // String Data (varchar, char, text, json)
            // Replace \ by \\ and " by \"
            if (value is string || value is JsonElement { ValueKind: JsonValueKind.String })
            {
                return string.Format("\"{0}\"", _StringEscapeRegex.Replace(value.ToString(), _StringEscapeEvaluator));
            }

            // Numeric Data
            if (value is JsonElement { ValueKind: JsonValueKind.Number } number)
            {
                // GetDecimal throws FormatException when the JSON number does not fit in a
                // decimal.
                return number.GetDecimal().ToString(CultureInfo.InvariantCulture);
            }

            // InvariantCulture keeps the dot as the decimal separator, so 1.5 stays 1.5 under any
            // thread culture. char is not listed, so it is quoted by the fallback.
            if (value is int || value is float || value is double || value is decimal
                || value is long || value is short || value is byte || value is sbyte
                || value is uint || value is ulong || value is ushort)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // Numeric Data: Bool (0, 1)
            if (value is bool || value is JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False })
            {
                bool isTrue = value is bool boolValue ? boolValue : value is JsonElement { ValueKind: JsonValueKind.True };
                if (isTrue)
                {
                    return "1";
                } else
                {
                    return "0";
                }
            }

            // Date and Time Data
            if (value is DateTime dateTime)
            {
                // A local time is turned into UTC before it is labelled as such
                return string.Format("\"{0}\"", (dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }

            // Array (not mysql type, used internal)
            // Elements are joined by arraySeparator, no brackets
            if (value.GetType().IsArray)
            {
                // Elements use the default "," separator, so a nested array is joined by commas
                // whatever arraySeparator is. An empty array yields an empty string.
                return string.Join(arraySeparator, ((IEnumerable)value).Cast<object>().Select(e => FormatValue(e)));
            }

            // JSON array: each element is formatted on its own
            if (value is JsonElement { ValueKind: JsonValueKind.Array } array)
            {
                return string.Join(arraySeparator, array.EnumerateArray().Select(e => FormatValue(e)));
            }

            // JSON objects, chars, Guids and any other type are quoted and escaped like strings.
            return string.Format("\"{0}\"", _StringEscapeRegex.Replace(value.ToString(), _StringEscapeEvaluator)); // General fallback
        }
    }
}
