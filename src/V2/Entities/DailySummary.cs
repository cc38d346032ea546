namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines a DailySummary structure.
    /// </summary>
    public class DailySummary : Summary
    {
        /// <summary>
        /// Gets or sets Minutely data for day aggregation data.
        /// </summary>
        public IEnumerable<MinutelySummary> Minutely
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Hourly data for day aggregation data.
        /// </summary>
        public IEnumerable<HourlySummary> Hourly
        {
            get;
            set;
        }

        /// <summary>
        /// Convert summary entity to daily summary.
        /// </summary>
        /// <param name="summaryentity">Point type summary entity.</param>
        /// <returns>DailySummary.</returns>
        internal static DailySummary FromSummaryEntity(Summary summaryentity)
        {
            // A null entity yields an empty DailySummary, not null.
            if (summaryentity == null)
            {
                return new DailySummary();
            }
            // Analog, Split and Contained are shared by reference with the source Summary.
            // Minutely, Hourly, Raw and DynamicProperties are not filled here and stay null.
            return new DailySummary
            {
                FQN = summaryentity.FQN,
                StartDateTime = summaryentity.StartDateTime,
                EndDateTime = summaryentity.EndDateTime,
                OpcQuality = summaryentity.OpcQuality,
                PercentGood = summaryentity.PercentGood,
                Analog = summaryentity.Analog,
                Split = summaryentity.Split,
                Contained = summaryentity.Contained
            };
        }
    }
}
