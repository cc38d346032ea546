/*
 * Holds a chart click event in entity form and maps it to and from Models.ChartClickEvent, one at
 * a time or as a sequence. For null input, FromModel and GetModelFromEntity return an empty
 * object. Both leave Properties null when the source dictionary is empty. FromModel converts the
 * time to UTC, and the reverse mapping copies it back as is. The sequence mappers in
 * ChartClickEvents assign every field directly, with no time conversion and no empty-dictionary
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace ElleLix.Historian.WeldaDor.Entities
{
    public class ChartClickEvent
    {
        /// <summary>
        /// Event user
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Favorite Id
        /// </summary>
        public string FavoriteId { get; set; }

        /// <summary>
        /// FQN on which the chart click was performed
        /// </summary>
        public string FQN { get; set; }

        /// <summary>
        /// Client timestamp of the event
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Other event properties
        /// </summary>
        public IDictionary<string, object> Properties { get; set; }

        public static ChartClickEvent FromModel(Models.ChartClickEvent model)
        {
            // A null model gives a new event with default fields, so this method never returns
            // null.
            if (model == null)
                return new ChartClickEvent { };

            // ToUniversalTime treats a time of Unspecified kind as local, so a client time without
            // an offset is shifted by the server's local offset.
            var entity = new ChartClickEvent
            {
                FavoriteId = model.FavoriteId,
                FQN = model.FQN,
                Time = model.Time.ToUniversalTime(),
                User = model.User,
            };

            // An empty dictionary is dropped, which leaves Properties null on the entity.
            if (model.Properties != null && model.Properties.Count > 0)
                entity.Properties = model.Properties;

            return entity;
        }

        public static Models.ChartClickEvent GetModelFromEntity(ChartClickEvent entity)
        {
            if (entity == null)
                return new Models.ChartClickEvent { };

            var model = new Models.ChartClickEvent
            {
                FavoriteId = entity.FavoriteId,
                FQN = entity.FQN,
                Time = entity.Time,
                User = entity.User,
            };

            if (entity.Properties != null && entity.Properties.Count > 0)
                model.Properties = entity.Properties;

            return model;
        }
    }

    public class ChartClickEvents
    {
        public int Id { get; set; }

        public IEnumerable<ChartClickEvent> Events { get; set; }

        public static IEnumerable<Models.ChartClickEvent> ToModel(IEnumerable<ChartClickEvent> events)
        {
            // Select is lazy, so the mapping runs again on each enumeration, and a null events
            // argument throws ArgumentNullException.
            return events.Select(a => new Models.ChartClickEvent
            {
                FavoriteId = a.FavoriteId,
                FQN = a.FQN,
                Properties = a.Properties,
                Time = a.Time,
                User = a.User,
            });
        }

        public static IEnumerable<ChartClickEvent> ToEntity(IEnumerable<Models.ChartClickEvent> events)
        {
            return events.Select(a => new ChartClickEvent
            {
                FavoriteId = a.FavoriteId,
                FQN = a.FQN,
                Properties = a.Properties,
                Time = a.Time,
                User = a.User,
            });
        }
    }
}
