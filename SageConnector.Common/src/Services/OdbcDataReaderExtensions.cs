using System;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace SageConnector.Common.Services
{
    /// <summary>
    /// Extension methods for OdbcDataReader to safely convert strings and numbers.
    /// </summary>
    internal static class OdbcDataReaderExtensions
    {
        /// <summary>
        /// Safely gets a string value from a column, returning empty string if database value is DBNull.
        /// </summary>
        public static string GetString(this OdbcDataReader reader, string columnName)
        {
            // Unlike the Safe variants, this has no catch, so an unknown column name throws from
            // GetOrdinal. Only DBNull becomes an empty string.
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
        }

        /// <summary>
        /// Safely gets a string value from a column, handling both DBNull and exceptions.
        /// </summary>
        public static string GetStringSafe(this OdbcDataReader reader, string columnName)
        {
            // A missing column, DBNull and a failed read all return an empty string, so callers
            // cannot tell them apart.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
            }
            catch
            {
                return ""; // Return empty if any issue
            }
        }

        /// <summary>
        /// Safely gets a decimal value from a column.
        /// </summary>
        public static decimal GetDecimalSafe(this OdbcDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? 0m : reader.GetDecimal(ordinal);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Safely gets a datetime value from a column.
        /// </summary>
        public static DateTime? GetDateTimeSafe(this OdbcDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? (DateTime?)null : reader.GetDateTime(ordinal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Safely gets an integer value from a column.
        /// </summary>
        public static int GetInt32Safe(this OdbcDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                if (reader.IsDBNull(ordinal))
                    return 0;

                // The raw value goes through Convert rather than a typed getter, so other numeric
                // types and numeric strings are accepted. A decimal 2.5 rounds to even, giving 2.
                // An overflow or a non-numeric string ends in the catch and returns 0.
                var value = reader.GetValue(ordinal);
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Safely gets a long value from a column.
        /// </summary>
        public static long GetInt64Safe(this OdbcDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                if (reader.IsDBNull(ordinal))
                    return 0L;

                // Same conversion rules as GetInt32Safe, with the wider range of long.
                var value = reader.GetValue(ordinal);
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Safely gets a double value from a column.
        /// </summary>
        public static double GetDoubleSafe(this OdbcDataReader reader, string columnName, double defaultValue = 0d)
        {
            // defaultValue is returned both for DBNull and for any failure, including an unknown
            // column.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? defaultValue : reader.GetDouble(ordinal);
            }
            catch
            {
                return defaultValue;
            }
        }
    }

}
