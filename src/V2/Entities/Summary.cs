namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using Models = ElleLix.Historian.Models;

    /// <summary>
    /// Defines the base return type of the result set of the Summary operator.
    /// </summary>
    public class Summary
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
        /// Gets or sets Analog summary data.
        /// </summary>
        public AnalogStatistics Analog
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Split summary data.
        /// </summary>
        public IEnumerable<StateStatistics> Split
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets contained summary data.
        /// </summary>
        public IEnumerable<StateStatistics> Contained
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
        /// Convert a model Summary to an odata Summary summary
        /// </summary>
        /// <param name="model">Summary model object.</param>
        /// <returns>odata Summary.</returns>
        internal static Summary FromModel(Models.Summary model)
        {
            // A null model gives an empty Summary whose Analog, Split and Contained are null. On
            // the non-null path below, all three are always set.
            if (model == null)
            {
                return new Summary();
            }
            // The nested conversions never return null: a missing Analog becomes an empty
            // AnalogStatistics, and a missing Split or Contained becomes an empty list. Raw and
            // DynamicProperties are not filled and stay null.
            return new Summary
            {
                FQN = model.FullyQualifiedName,
                StartDateTime = model.StartDateTime,
                EndDateTime = model.EndDateTime,
                OpcQuality = model.OpcQuality,
                PercentGood = model.PercentGood,
                Analog = AnalogStatistics.FromModel(model.Analog),
                Split = StateStatistics.FromModel(model.Split),
                Contained = StateStatistics.FromModel(model.Contained)
            };
        }
    }
}
