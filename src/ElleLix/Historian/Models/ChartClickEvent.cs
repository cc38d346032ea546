/*
 * Records a click by user, favorite and tag; Time is a DateTime, unlike the summaries'
 * DateTimeOffset values, and Properties stays null until set.
 */
namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A stored click on a chart.
    /// </summary>
    public class ChartClickEvent
    {
        public string User { get; set; }

        public string FavoriteId { get; set; }

        public string FQN { get; set; }

        public DateTime Time { get; set; }

        public IDictionary<string, object> Properties { get; set; }
    }
}
