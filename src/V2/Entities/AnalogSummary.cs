namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.OData.Edm;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// Analog summary class.
    /// </summary>
    public class AnalogSummary : BaseAnalogStatistics
    {
        /// <summary>
        /// Gets or sets Fully qualified name.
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
        /// Gets or sets good value percent within the interval.
        /// </summary>
        public double? PercentGood
        {
            get;
            set;
        }

        /// <summary>
        /// Raw data included in the operator.
        /// </summary>
        public IEnumerable<ProcessValue> Raw
        {
            get;
            set;
        }

        /// <summary>
        /// Dynamic properties.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Convert a model AnalogSummary.
        /// </summary>
        /// <param name="analogSummary">model AnalogSummary to be converted.</param>
        /// <returns>The converted OData AnalogSummary object.</returns>
        internal static AnalogSummary FromModel(Models.AnalogSummary analogSummary)
        {
            // A null model yields an empty summary, not a null reference. FQN is then null and
            // every statistic holds its default.
            if (analogSummary == null)
            {
                return new AnalogSummary();
            }
            // The statistic fields repeat AnalogStatistics.FromModel, so keep both lists in step
            // with BaseAnalogStatistics. Raw is not filled by this conversion and stays null.
            var odataAnalogSummaryEntity = new AnalogSummary
            {
                FQN = analogSummary.FQN,
                StartDateTime = analogSummary.StartDateTime,
                EndDateTime = analogSummary.EndDateTime,
                OpcQuality = analogSummary.OpcQuality,
                PercentGood = analogSummary.PercentGood,
                Average = analogSummary.Average,
                Count = analogSummary.Count,
                First = analogSummary.First,
                FirstDateTime = analogSummary.FirstDateTime,
                Last = analogSummary.Last,
                LastDateTime = analogSummary.LastDateTime,
                Integral = analogSummary.Integral,
                MaxDateTime = analogSummary.MaxDateTime,
                Maximum = analogSummary.Maximum,
                MinDateTime = analogSummary.MinDateTime,
                Minimum = analogSummary.Minimum,
                StdDev = analogSummary.StdDev
            };
            // The dictionary is taken only when the model has one; otherwise DynamicProperties
            // stays null. An empty dictionary is still assigned.
            if (analogSummary.DynamicProperties != null && analogSummary.DynamicProperties.Count >= 0)
            {
                // The model's dictionary instance is shared, not copied, so later edits on either
                // side show in both.
                odataAnalogSummaryEntity.DynamicProperties = analogSummary.DynamicProperties;
            }


            return odataAnalogSummaryEntity;

        }

    }
}
