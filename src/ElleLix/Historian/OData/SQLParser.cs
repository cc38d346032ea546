namespace ElleLix.Historian.OData
{
    using System;
    using System.Linq;
    using Microsoft.SqlServer.TransactSql.ScriptDom;

    /// <summary>
    /// Reads parts of a SQL SELECT.
    /// </summary>
    public static class SQLParser
    {
        /// <summary>
        /// Gives the selected columns as a $select, comma separated; empty for *.
        /// </summary>
        public static string ProcessSQLColumns(QueryExpression expression)
        {
            var elements = ((QuerySpecification)expression).SelectElements;
            if (elements.Any(e => e is SelectStarExpression))
            {
                return string.Empty;
            }

            return string.Join(",", elements.Select(e =>
            {
                var column = (e as SelectScalarExpression)?.Expression as ColumnReferenceExpression;
                if (column == null)
                {
                    throw new ArgumentException("Only columns can be selected");
                }

                return column.MultiPartIdentifier.Identifiers.Last().Value;
            }));
        }
    }
}
