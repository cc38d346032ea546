namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// StateStatistics
    /// </summary>
    public class StateStatistics
    {
        /// <summary>
        /// Gets or sets the operand value.
        /// Provides the value associated with Total terms. For
        /// discrete queries, this value is derived from a numeric column.
        /// The acceptable range for this value depends upon whether you are
        /// querying a real directory object or an I/O service object.
        /// This column is derived from the Value column.
        /// </summary>
        public double? Value
        {
            // Value is nullable while the statistics below are not. A state carried only as text
            // leaves Value null and uses Text.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the operand text.
        /// Provides the operand string value.
        /// This column is derived from the String column.
        /// </summary>
        public string Text
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets average division/count operation.
        /// Provides the average value ( total operand value / number of operands ).
        /// For values over two years this
        /// value is derived from the columns DnCnt1, DnCnt3 and DnCnt5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double Average
        {
            // Average, Minimum, Maximum and Total are plain doubles, so missing data reads as 0
            // rather than null.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets resulting minimum division/count operation.
        /// Provides the minimum value found during the running of a discrete summary
        /// query. For values over two years this
        /// value is derived from the columns DnMin1, DnMin3 and DnMin5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double Minimum
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets resulting maximum division/count operation.
        /// Provides the maximum value found during the
        /// running of a discrete summary query.
        /// For values over two years this value is derived from the
        /// columns DnMax1, DnMax3 and DnMax5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double Maximum
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets total division/count operation.
        /// Provides the total number of seconds spent in a state.
        /// The acceptable range for this value depends
        /// upon whether you are querying a real directory object or an
        /// I/O service object. For values over two years this
        /// value is derived from the columns TotalTime1, TotalTime3 and TotalTime5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double Total
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the percentage of entire duration state is reached.
        /// This property is valid only both operand and operator is of type,
        /// discrete. Provides the percentage of time a discrete operand has reached
        /// the on or off state.
        /// This column is calculated as the Total value divided by the DateTime range
        /// selected.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object. For values
        /// over two years this column is derived from the columns Percent1, Percent3
        /// and Percent5.
        /// </summary>
        public double Percent
        {
            // Percent is Total divided by the selected range. For example, 900 seconds in the
            // state over a one-hour range is a quarter of the range, that is 25 percent.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of times the state has expired.
        /// This property is valid only both operand and operator is
        /// of type, discrete. Provides the number of times a discrete
        /// operand has reached the on or off state. For values over two years this
        /// value is derived from the columns DnCnt1, DnCnt3 and DnCnt5.
        /// </summary>
        public long Count
        {
            // Count is the number of times the operand reached the state, kept as a long. A state
            // never reached gives 0.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the timestamp of the last discrete value" occurrence.
        /// </summary>
        public DateTimeOffset LastDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Convert a model StateStatistics to an odata StateStatistics.
        /// </summary>
        /// <param name="modelList">IEnumerable model StateStatistics to be converted.</param>
        /// <returns>The converted OData StateStatistics.</returns>
        internal static System.Collections.Generic.IEnumerable<StateStatistics> FromModel(
            System.Collections.Generic.IEnumerable<Models.StateStatistics> modelList)
        {
            // A null list yields an empty list, not null, so Split and Contained on a converted
            // Summary can be enumerated without a null check.
            if (modelList == null)
            {
                return new System.Collections.Generic.List<StateStatistics>();
            }
            // ToList runs the mapping at once, so the source is enumerated only here. A null
            // element in modelList throws inside the lambda. Order and duplicates are kept as
            // given.
            return System.Linq.Enumerable.ToList<StateStatistics>(
                System.Linq.Enumerable.Select<Models.StateStatistics, StateStatistics>(
                    modelList,
                    modelStatistics => new StateStatistics()
                    {
                        Value = modelStatistics.Value,
                        Text = modelStatistics.Text,
                        Average = modelStatistics.Average,
                        Minimum = modelStatistics.Minimum,
                        Maximum = modelStatistics.Maximum,
                        Total = modelStatistics.Total,
                        Percent = modelStatistics.Percent,
                        Count = modelStatistics.Count,
                        LastDateTime = modelStatistics.LastDateTime
                    }));
        }
    }
}
