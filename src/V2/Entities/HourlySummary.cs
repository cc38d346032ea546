namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines houly summary data structure.
    /// </summary>
    public class HourlySummary : Summary
    {
        /// <summary>
        /// Gets or sets Minutely data for hour aggregation data.
        /// </summary>
        public IEnumerable<MinutelySummary> Minutely
        {
            get;
            set;
        }

        /// <summary>
        /// Convert summary entity to hourly summary.
        /// </summary>
        /// <param name="summaryEntity">Point type summary entity.</param>
        /// <returns>HourlySummary.</returns>
        internal static HourlySummary FromSummaryEntity(Summary summaryEntity)
        {
            // A null entity gives an empty HourlySummary, not null.
            if (summaryEntity == null)
            {
                return new HourlySummary();
            }
            // Only the base Summary fields are copied. Analog, Split and Contained are the same
            // instances as in the source, and Minutely stays null.
            return new HourlySummary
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
