namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// Summary entity for aggregation on minities.
    /// </summary>
    public class MinutelySummary : Summary
    {
        /// <summary>
        /// Convert summary entity to minutely summary.
        /// </summary>
        /// <param name="summaryEntity">Point type summary entity.</param>
        /// <returns>MinutelySummary.</returns>
        internal static MinutelySummary FromSummaryEntity(Summary summaryEntity)
        {
            // A null entity gives an empty MinutelySummary, not null.
            if (summaryEntity == null)
            {
                return new MinutelySummary();
            }
            // The nested statistics are shared with the source Summary, not copied, so changing
            // them affects both.
            return new MinutelySummary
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
