namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.OData.Edm;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Discrete summary class.
    /// </summary>
    public class StateSummary
    {
        /// <summary>
        /// Gets or sets fully qualified name.
        /// </summary>
        public string FQN
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets start time.
        /// </summary>
        public DateTimeOffset StartDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets end time.
        /// </summary>
        public DateTimeOffset EndDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets opc quality.
        /// </summary>
        public int OpcQuality
        {
            get;
            set;
        }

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
            // Value is nullable and Text may be null. The statistics below are non-nullable and
            // read 0 when nothing was computed.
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
            // Each plain statistic has a Contained twin that is calculated within containment. The
            // two sets are filled independently and need not agree.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets average division/count operation calculating within Containment.
        /// Provides the average value ( total operand value / number of operands ).
        /// For values over two years this
        /// value is derived from the columns DnCnt1, DnCnt3 and DnCnt5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double AverageContained
        {
            // AverageContained follows the Average rule, restricted to containment. Whenever one
            // statistic is added, add its twin as well.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets minimum division/count operation.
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
        /// Gets or sets minimum division/count operation calculating within Containment.
        /// Provides the minimum value found during the running of a discrete summary
        /// query. For values over two years this
        /// value is derived from the columns DnMin1, DnMin3 and DnMin5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double MinimumContained
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets maximum division/count operation.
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
        /// Gets or sets maximum division/count operation calculating within Containment.
        /// Provides the maximum value found during the
        /// running of a discrete summary query.
        /// For values over two years this value is derived from the
        /// columns DnMax1, DnMax3 and DnMax5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double MaximumContained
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
            // Total is in seconds. For example, two stays of 600 and 300 seconds in the state give
            // 900.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets total division/count operation calculating within Containment.
        /// Provides the total number of seconds spent in a state.
        /// The acceptable range for this value depends
        /// upon whether you are querying a real directory object or an
        /// I/O service object. For values over two years this
        /// value is derived from the columns TotalTime1, TotalTime3 and TotalTime5.
        /// This property is valid when the operand is a discrete type.
        /// </summary>
        public double TotalContained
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
            // Percent is Total over the selected range. For example, a Total of 900 over a
            // 3600-second range gives 25 percent.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the percentage of entire duration state is reached calculating within Containment.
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
        public double PercentContained
        {
            // PercentContained follows the Percent rule, using the contained figures.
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
            // Count and CountContained are longs. A state never reached gives 0.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of times the state has expired calculating within Containment.
        /// This property is valid only both operand and operator is
        /// of type, discrete. Provides the number of times a discrete
        /// operand has reached the on or off state. For values over two years this
        /// value is derived from the columns DnCnt1, DnCnt3 and DnCnt5.
        /// </summary>
        public long CountContained
        {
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
        /// Gets or sets the raw data for containment.
        /// </summary>
        public IEnumerable<ProcessValue> Raw
        {
            // FromModel does not set Raw, so it stays null unless a caller fills it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            // FromModel leaves DynamicProperties null.
            get;
            set;
        }

        /// <summary>
        /// Convert a model StateSummary to an odata StateSummary.
        /// </summary>
        /// <param name="stateSummary">model StateSummary to be converted.</param>
        /// <returns>The converted OData StateSummary.</returns>
        internal static StateSummary FromModel(Models.StateSummary stateSummary)
        {
            // A null model yields an empty StateSummary with every statistic at its default, not
            // null.
            if (stateSummary == null)
            {
                return new StateSummary();
            }
            // This is a field-by-field copy in which each plain statistic and its Contained twin
            // are separate lines, so a new statistic needs both. LastDateTime has no contained
            // counterpart.
            return new StateSummary
            {
                FQN = stateSummary.FQN,
                StartDateTime = stateSummary.StartDateTime,
                EndDateTime = stateSummary.EndDateTime,
                OpcQuality = stateSummary.OpcQuality,
                Value = stateSummary.Value,
                Text = stateSummary.Text,
                Average = stateSummary.Average,
                Minimum = stateSummary.Minimum,
                Maximum = stateSummary.Maximum,
                Total = stateSummary.Total,
                Percent = stateSummary.Percent,
                Count = stateSummary.Count,
                AverageContained = stateSummary.AverageContained,
                MinimumContained = stateSummary.MinimumContained,
                MaximumContained = stateSummary.MaximumContained,
                TotalContained = stateSummary.TotalContained,
                PercentContained = stateSummary.PercentContained,
                CountContained = stateSummary.CountContained,
                LastDateTime = stateSummary.LastDateTime
            };
        }
    }
}
