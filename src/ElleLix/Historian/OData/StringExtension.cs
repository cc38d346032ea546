namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Escapes text for the query languages of the stores.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Escapes a value for a quoted literal of a where clause: backslash and quote get a
        /// backslash.
        /// </summary>
        public static string EscapeSearchValue(this string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Escapes a value for a quoted literal of an OData filter: a quote is doubled.
        /// </summary>
        public static string EscapeODataFilter(this string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
