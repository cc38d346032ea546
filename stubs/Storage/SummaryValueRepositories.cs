// Stand-in for the historian's time-series store: analog and state summaries of a tenant's
// stored samples, one row per tag and interval (and state), paged like process values.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    public sealed class AnalogSummaryRepository : IAnalogSummaryRepository
    {
        private readonly TenantStore store;

        public AnalogSummaryRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gives the analog statistics of each tag and interval (zero where an interval holds no
        /// numeric sample).
        /// </summary>
        public async Task<RepositoryResponse<AnalogSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            var rows = (await new SummaryRepository(this.store).GetValues(cancellationToken, query)).Select(summary =>
            {
                var analog = summary.Analog ?? new AnalogStatistics();
                return new AnalogSummary
                {
                    FQN = summary.FullyQualifiedName,
                    StartDateTime = summary.StartDateTime,
                    EndDateTime = summary.EndDateTime,
                    OpcQuality = summary.OpcQuality,
                    PercentGood = summary.PercentGood,
                    First = analog.First,
                    FirstDateTime = analog.FirstDateTime,
                    Last = analog.Last,
                    LastDateTime = analog.LastDateTime,
                    Minimum = analog.Minimum,
                    MinDateTime = analog.MinDateTime,
                    Maximum = analog.Maximum,
                    MaxDateTime = analog.MaxDateTime,
                    Average = analog.Average,
                    StdDev = analog.StdDev,
                    Integral = analog.Integral,
                    Count = analog.Count
                };
            }).ToList();
            return ProcessValueRepository.Page(rows, query, parsedSkipToken != null ? (int)parsedSkipToken["Offset"] : query.Skip);
        }
    }

    public sealed class StateSummaryRepository : IStateSummaryRepository
    {
        private readonly TenantStore store;

        public StateSummaryRepository(TenantStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gives one row per tag, interval and state the tag was in: the Split statistics and
        /// their Contained twins (zero for what the query's Option leaves out).
        /// </summary>
        public async Task<RepositoryResponse<StateSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken = null)
        {
            var rows = new List<StateSummary>();
            foreach (var summary in await new SummaryRepository(this.store).GetValues(cancellationToken, query))
            {
                var none = Enumerable.Empty<StateStatistics>();
                foreach (var state in (summary.Split ?? none).Concat(summary.Contained ?? none).GroupBy(x => Tuple.Create(x.Value, x.Text)))
                {
                    var split = (summary.Split ?? none).FirstOrDefault(x => Tuple.Create(x.Value, x.Text).Equals(state.Key)) ?? new StateStatistics();
                    var contained = (summary.Contained ?? none).FirstOrDefault(x => Tuple.Create(x.Value, x.Text).Equals(state.Key)) ?? new StateStatistics();
                    rows.Add(new StateSummary
                    {
                        FQN = summary.FullyQualifiedName,
                        StartDateTime = summary.StartDateTime,
                        EndDateTime = summary.EndDateTime,
                        OpcQuality = summary.OpcQuality,
                        Value = state.Key.Item1,
                        Text = state.Key.Item2,
                        Average = split.Average,
                        Minimum = split.Minimum,
                        Maximum = split.Maximum,
                        Total = split.Total,
                        Percent = split.Percent,
                        Count = split.Count,
                        LastDateTime = state.First().LastDateTime,
                        AverageContained = contained.Average,
                        MinimumContained = contained.Minimum,
                        MaximumContained = contained.Maximum,
                        TotalContained = contained.Total,
                        PercentContained = contained.Percent,
                        CountContained = contained.Count
                    });
                }
            }

            return ProcessValueRepository.Page(rows, query, parsedSkipToken != null ? (int)parsedSkipToken["Offset"] : query.Skip);
        }
    }
}
