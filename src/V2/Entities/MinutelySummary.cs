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
        /// <param name="summaryentity">Point type summary entity.</param>
        /// <returns>MinutelySummary.</returns>
        internal static MinutelySummary FromSummaryEntity(Summary summaryentity)
        {
            // A null entity gives an empty MinutelySummary, not null.
            if (summaryentity == null)
            {
                return new MinutelySummary();
            }
            // The nested statistics are shared with the source Summary, not copied, so changing
            // them affects both.
            return new MinutelySummary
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
