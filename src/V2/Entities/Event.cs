/*
 * Plain data shape for an event in the API: an identifier, its time, a type name and a bag of
 * extra properties.
 */
using System;
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class Event
    {
        public Guid Id { get; set; }
        public DateTime EventTime { get; set; }
        public string Type { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; }
    }
}
