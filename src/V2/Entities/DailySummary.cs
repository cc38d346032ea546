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
        /// <param name="summaryEntity">Point type summary entity.</param>
        /// <returns>DailySummary.</returns>
        internal static DailySummary FromSummaryEntity(Summary summaryEntity)
        {
            // A null entity yields an empty DailySummary, not null.
            if (summaryEntity == null)
            {
                return new DailySummary();
            }
            // Analog, Split and Contained are shared by reference with the source Summary.
            // Minutely, Hourly, Raw and DynamicProperties are not filled here and stay null.
            return new DailySummary
            {
                FQN = summaryEntity.FQN,
                StartDateTime = summaryEntity.StartDateTime,
                EndDateTime = summaryEntity.EndDateTime,
                OpcQuality = summaryEntity.OpcQuality,
                PercentGood = summaryEntity.PercentGood,
                Analog = summaryEntity.Analog,
                Split = summaryEntity.Split,
                Contained = summaryEntity.Contained
            };
        }
    }
}
