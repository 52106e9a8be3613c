using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using TemplateObjet.API;

namespace RepCommon
{
    /// <summary>
    /// Helpers that write values into SQL text.
    /// </summary>
    public static class StringSQL
    {
        /// <summary>
        /// The values of an IN list, without the parentheses; NULL when there is none, so that
        /// "IN (NULL)" stays valid SQL and matches nothing.
        /// </summary>
        public static string GenerationIN<T>(IEnumerable<T> values)
        {
            var list = values == null ? new List<string>() : values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).ToList();
            return list.Count == 0 ? "NULL" : string.Join(",", list);
        }

        /// <summary>
        /// The values of an IN list, in invariant form (dates as yyyy-MM-dd HH:mm:ss), quoted (quotes doubled) when quote, in
        /// parentheses when withParentheses; NULL when there is none.
        /// </summary>
        public static string GenerationIN<T>(IEnumerable<T> values, bool quote, bool withParentheses)
        {
            var list = values.Select(v => v is DateTime date ? FormatSQLDateTime(date) : Convert.ToString(v, CultureInfo.InvariantCulture)).Select(v => quote ? "'" + FormatString.SqlEscape(v) + "'" : v).ToList();
            var text = list.Count == 0 ? "NULL" : string.Join(",", list);
            return withParentheses ? "(" + text + ")" : text;
        }

        /// <summary>
        /// The values of an IN list as quoted texts, without the parentheses; NULL when there is
        /// none.
        /// </summary>
        public static string GenerationINCote(string[] values)
        {
            return values == null || values.Length == 0 ? "NULL" : string.Join(",", values.Select(v => "'" + v.Replace("'", "''") + "'"));
        }

        /// <summary>
        /// A date and time as kept in the text columns of the tasks: yyyy-MM-dd HH:mm:ss, which
        /// reads the same in capitals.
        /// </summary>
        public static string FormatSQLUDateTime(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The date of FormatSQLUDateTime; DateTime.MinValue for none.
        /// </summary>
        public static DateTime FromSQLUDateTime(string text)
        {
            return string.IsNullOrEmpty(text) ? DateTime.MinValue : DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The image whose encoded bytes a column holds in Base64 (photo.data).
        /// </summary>
        public static Image ImgFromSQL(string base64)
        {
            return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// yyyy-MM-dd, without quotes.
        /// </summary>
        public static string FormatSQLDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// yyyy-MM-dd HH:mm:ss, without quotes.
        /// </summary>
        public static string FormatSQLDateTime(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
