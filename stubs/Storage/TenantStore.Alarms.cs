// Stand-in for the historian's event store: a tenant's alarm events.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed partial class TenantStore
    {
        public List<AlarmEvent> Alarms { get; set; } = new List<AlarmEvent>();
    }

    /// <summary>
    /// An alarm: when it became active, returned to normal and was acknowledged (null while not).
    /// </summary>
    public sealed class AlarmEvent
    {
        public DateTimeOffset EventTime { get; set; }

        public string Type { get; set; }

        public string Source { get; set; }

        public DateTimeOffset? ReturnTime { get; set; }

        public DateTimeOffset? AckTime { get; set; }

        public Dictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gives Source, Type or an extended property by name, in any case; null when absent.
        /// </summary>
        public string Property(string name)
        {
            if (name.Equals("Source", StringComparison.OrdinalIgnoreCase))
            {
                return this.Source;
            }

            if (name.Equals("Type", StringComparison.OrdinalIgnoreCase))
            {
                return this.Type;
            }

            return this.ExtendedProperties.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
        }
    }
}
