using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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
        /// yyyy-MM-dd HH:mm:ss, without quotes.
        /// </summary>
        public static string FormatSQLDateTime(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
