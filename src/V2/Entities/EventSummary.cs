/*
 * Turns a stored event summary, with grouped counts and durations, into the API shape through
 * FromModel.
 */
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class EventSummary
    {
        public string GroupBy { get; set; }
        public string Value { get; set; }
        public int Count { get; set; }
        public long TotalMs { get; set; }
        public long TotalUnackMs { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; }

        public static EventSummary FromModel(ElleLix.Historian.Models.Events.EventSummary model)
        {
            // A null model gives an empty summary rather than null.
            if (model == null)
            {
                return new EventSummary();
            }

            // Names differ between the two shapes: Value comes from OrderBy, GroupBy from
            // GroupName and Count from NoOfAlarms.
            var entity = new EventSummary()
            {
                Value = model.OrderBy,
                GroupBy = model.GroupName,
                Count = model.NoOfAlarms,
                TotalMs = model.TotalMs,
                TotalUnackMs = model.TotalUnackMs
            };

            // A dictionary's Count is never negative, so any non-null dictionary is attached. The
            // entity holds the model's own instance, not a copy.
            if (model.ExtendedProperties is object && model.ExtendedProperties.Count >= 0)
            {
                entity.ExtendedProperties = model.ExtendedProperties;
            }

            return entity;
        }
    }
}
