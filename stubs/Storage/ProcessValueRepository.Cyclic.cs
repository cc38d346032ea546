// Stand-in for the historian's time-series store: values read at fixed steps.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ElleLix.Historian.Models;

    public sealed partial class ProcessValueRepository
    {
        /// <summary>
        /// Gives the rows of a read. With RetrievalMode Cyclic and a Resolution: per tag, one row
        /// at each step of Resolution milliseconds from StartTime up to EndTime, with the last
        /// sample at or before it (none before the first sample). Otherwise the stored samples.
        /// </summary>
        private List<ProcessValue> Retrieve(HistorianQueryParameter query)
        {
            if (!"Cyclic".Equals(query.RetrievalMode, StringComparison.OrdinalIgnoreCase) || query.Resolution <= 0)
            {
                return this.Read(query).ToList();
            }

            var rows = new List<ProcessValue>();
            lock (this.store)
            {
                foreach (var fqn in query.FullyQualifiedTagNames ?? Enumerable.Empty<string>())
                {
                    var key = this.store.Samples.Keys.FirstOrDefault(k => k.Equals(fqn, StringComparison.OrdinalIgnoreCase));
                    var samples = key == null ? new List<ProcessValue>() : this.store.Samples[key].OrderBy(s => s.DateTime).ToList();
                    var i = -1;
                    for (var step = query.StartTime.Value; step <= query.EndTime.Value; step = step.AddMilliseconds(query.Resolution))
                    {
                        while (i + 1 < samples.Count && samples[i + 1].DateTime <= step)
                        {
                            i++;
                        }

                        if (i >= 0)
                        {
                            rows.Add(new ProcessValue { FullyQualifiedName = key, DateTime = step, OpcQuality = samples[i].OpcQuality, Value = samples[i].Value, StringValue = samples[i].StringValue });
                        }
                    }
                }
            }

            return rows;
        }
    }
}
