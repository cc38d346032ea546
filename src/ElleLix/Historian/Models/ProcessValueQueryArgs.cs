namespace ElleLix.Historian.Models
{
    using System;

    /// <summary>
    /// Order of process values by time.
    /// </summary>
    public enum HistorianPVOrder
    {
        OrderAscending,
        OrderDescending
    }

    /// <summary>
    /// Comparison of a filter clause.
    /// </summary>
    public enum HistorianComparisionType
    {
        Equal,
        NotEqual,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual
    }

    /// <summary>
    /// One comparison of a process value filter.
    /// </summary>
    public class ProcessFilterClause
    {
        public string PropertyName { get; set; }

        public HistorianComparisionType ComparisonType { get; set; }

        public object PropertyValue { get; set; }
    }

    /// <summary>
    /// Arguments of a process value read, gathered from the filter, paging and order.
    /// </summary>
    public class ProcessValueQueryArgs
    {
        public HistorianPVOrder ProcessValueOrder { get; set; }

        public uint ProcessValueCount { get; set; }

        public uint SkipCount { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }
    }
}
