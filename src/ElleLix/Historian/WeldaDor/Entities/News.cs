/*
 * Holds a ranked news item and builds it from Models.News by copying Id and Score. Properties are
 * taken only when they hold at least one entry. A null model yields an empty News. Id is written
 * to JSON as id and is left out when null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElleLix.Historian.WeldaDor.Entities
{
    public class News
    {
        /// <summary>
        /// Id to uniquely identify entity
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Rank score
        /// </summary>
        public Double Score { get; set; }

        /// <summary>
        /// Other event properties
        /// </summary>
        public IDictionary<string, object> Properties { get; set; }

        public static News FromModel(Models.News model)
        {
            if (model == null)
                return new News { };
            
            var entity = new News
            {
                Id = model.Id,
                Score = model.Score,
            };

            if (model.Properties != null && model.Properties.Count > 0)
                entity.Properties = model.Properties;

            return entity;
        }
    }
}
