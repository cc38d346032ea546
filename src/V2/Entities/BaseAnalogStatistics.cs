namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Net.Http;
    using ElleLix.Historian.OData.V1.Entities;
    using Models = ElleLix.Historian.Models;

    /// <summary>
    /// BaseAnalogStatistics defines the attributes and methods that
    /// comprise the concept of statistics on analog data.
    /// The columns and its valid date/time ranges are defined in the
    /// HTAnalogSummaryData.
    /// </summary>
    public class BaseAnalogStatistics
    {
        /// <summary>
        /// Gets or sets the value of the first raw data.
        /// Provides the first PlantSQL raw value returned by the query.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object.
        /// </summary>
        public double First
        {
            // Every property here is a non-nullable value type. A summary built from a null model
            // therefore reports 0 and DateTimeOffset.MinValue, which these fields alone cannot
            // tell apart from a real zero reading.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets timestamp of the first raw data.
        /// This time matches the raw. The default value is the DateTime
        /// object from which the UDP was called.
        /// </summary>
        public DateTimeOffset FirstDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the last raw data.
        /// Provides the last PlantSQL raw value returned by the query.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object.
        /// </summary>
        public double Last
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets timestamp of the last raw data.
        /// This time matches the raw. The default value is the DateTime
        /// object from which the UDP was called.
        /// </summary>
        public DateTimeOffset LastDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets minimum Value of a tag within the time period.
        /// Provides the minimum PlantSQL value returned by the query.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object.
        /// For values over two years
        /// this value is derived from the columns Min1, Min3 and Min5.
        /// </summary>
        public double Minimum
        {
            // Minimum pairs with MinDateTime. MinDateTime marks the first time the minimum was
            // reached, so repeated equal minimums keep the earliest timestamp.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets timestamp of this minimum raw data occurrence.
        /// Provides the first minimum value, which may occur multiple times
        /// during the period. This column lets
        /// you know when the first minimum value occurred.
        /// </summary>
        public DateTimeOffset MinDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets maximum value of a tag within the time period.
        /// Provides the maximum raw value returned by the query.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object.
        /// For values over two years
        /// this value is derived from the columns Max1, Max3 and Max5.
        /// </summary>
        public double Maximum
        {
            // Maximum follows the same rule as Minimum: MaxDateTime marks the first occurrence of
            // the maximum.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets timestamp when maximum raw data occurrs.
        /// Provides the first maximum value, which may occur multiple times
        /// during the period.This column lets
        /// you know when the first maximum value occurred.
        /// </summary>
        public DateTimeOffset MaxDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets average value of a tag within the time period.
        /// Provides the average PlantSQL value returned by the query.
        /// The acceptable range for this value depends upon whether you
        /// are querying a real directory object or an I/O service object.
        /// For values over two years
        /// this value is derived from the columns Avg1, Avg3 and Avg5.
        /// </summary>
        public double Average
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets standard deviation for the tag within time period.
        /// Provides the RMS (Root Mean Square) of the of the
        /// PlantSQL values returned by the query with the Average closed out.
        /// The acceptable range for this value depends upon
        /// whether you are querying a
        /// real directory object or an I/O service object.
        /// For values over two years this value is derived from the
        /// columns StdDev1, StdDev3 and StdDev5.
        /// </summary>
        public double StdDev
        {
            // StdDev is taken about Average, so both must come from the same set of values.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets value that represents the area under the
        /// curve for the interval (N).
        /// Returns a number representing the area under
        /// the Value, DateTime coordinates of the raw
        /// values in the range defined by the start and end criteria.
        /// This number is in terms of a unit time, dependent on the
        /// resolution specified in the start and end criteria.
        /// For example, 10 seconds for a raw query, one minute for
        /// a one minute summary and 1 hour for a one hour summary.
        /// </summary>
        public double Integral
        {
            // Integral is scaled by the query's time unit, not by seconds. A value of 5 held for
            // 30 minutes gives 150 at one-minute resolution and 2.5 at one-hour resolution.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets count of all the data points from raw data within the
        /// time period. Provides number of raw values returned.
        /// </summary>
        public long Count
        {
            // Count is a long. An empty interval gives 0, which is also the default when no model
            // was supplied.
            get;
            set;
        }
    }
}
