/*
 * Copies a search hit's FQN, name, ranking and extended properties from the stored model into the
 * API shape.
 */
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class TagSearch
    {
        public string FQN { get; set; }

        public string Name { get; set; }

        public double SearchRanking { get; set; }

        public Dictionary<string, object> ExtendedProperties { get; set; }

        internal static TagSearch FromModel(ElleLix.Historian.Models.TagSearch model)
        {
            // A null model maps to null rather than to an empty entity, so callers must expect
            // null results.
            if (model == null)
            {
                return null;
            }

            var entity = new TagSearch()
            {
                FQN = model.FQN,
                Name = model.Name,
                SearchRanking = model.SearchRanking
            };

            if (model.ExtendedProperties != null)
            {
                // The model's dictionary is shared, not copied. When it is null, the entity's
                // dictionary stays null too.
                entity.ExtendedProperties = model.ExtendedProperties;
            }

            return entity;
        }
    }
}
