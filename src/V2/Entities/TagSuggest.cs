/*
 * Builds a suggestion entity from the stored model and lifts the "Type" extended property into its
 * own field.
 */
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class TagSuggest
    {
        public string FieldName { get; set; }

        public string Value { get; set; }

        public string Type { get; set; }

        public double Count { get; set; }

        public double SearchRanking { get; set; }

        public IEnumerable<TagSearch> Search { get; set; }

        /// <summary>
        /// FromModel sets neither Search nor Tags, so both stay null after it.
        /// </summary>
        public IEnumerable<Tag> Tags { get; set; }

        public Dictionary<string, object> ExtendedProperties { get; set; }

        internal static TagSuggest FromModel(ElleLix.Historian.Models.TagSuggest model)
        {
            if (model == null)
            {
                // A null model maps to null.
                return null;
            }

            var entity = new TagSuggest()
            {
                FieldName = model.FieldName,
                Value = model.Value,
                Count = model.Count,
                SearchRanking = model.SearchRanking
            };

            if (model.ExtendedProperties != null)
            {
                // The "Type" entry is removed from the model's own dictionary, so this call
                // changes its input. The entity then shares that same dictionary, which therefore
                // no longer holds "Type".
                if (model.ExtendedProperties.ContainsKey("Type"))
                {
                    entity.Type = model.ExtendedProperties["Type"].ToString();
                    model.ExtendedProperties.Remove("Type");
                }

                entity.ExtendedProperties = model.ExtendedProperties;
            }

            return entity;
        }
    }
}
