namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// AnalogStatistics defines the attributes and methods that
    /// comprise the concept of analog statistics data.
    /// </summary>
    public class AnalogStatistics : BaseAnalogStatistics
    {
        /// <summary>
        /// Convert a model Analog statistics.
        /// </summary>
        /// <param name="modelAnalogStatistics">model AnalogStatistics to be converted.</param>
        /// <returns>The converted OData Analog statistics object.</returns>
        internal static AnalogStatistics FromModel(Models.AnalogStatistics modelAnalogStatistics)
        {
            // A null model yields an empty instance, not null, so Summary.Analog is never null
            // after Summary.FromModel. Every field then holds its default: zero or
            // DateTimeOffset.MinValue.
            if (modelAnalogStatistics == null)
            {
                return new AnalogStatistics();
            }
            // This is a field-by-field copy. A property added to BaseAnalogStatistics must also be
            // added here and in AnalogSummary.FromModel.
            return new AnalogStatistics
            {
                First = modelAnalogStatistics.First,
                FirstDateTime = modelAnalogStatistics.FirstDateTime,
                Last = modelAnalogStatistics.Last,
                LastDateTime = modelAnalogStatistics.LastDateTime,
                Minimum = modelAnalogStatistics.Minimum,
                MinDateTime = modelAnalogStatistics.MinDateTime,
                Maximum = modelAnalogStatistics.Maximum,
                MaxDateTime = modelAnalogStatistics.MaxDateTime,
                Average = modelAnalogStatistics.Average,
                StdDev = modelAnalogStatistics.StdDev,
                Integral = modelAnalogStatistics.Integral,
                Count = modelAnalogStatistics.Count
            };
        }

    }
}
