/*
 * Converts a stored content model into the API's flat content shape through the static FromModel
 * factory. Most fields copy straight across. ContentType gets a default, UserName is built from
 * the creator's first and last names, and dynamic properties are copied into a fresh dictionary
 * only when there are any.
 */
using System;
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class Content
    {
        public string Name { get; set; }
        public string URL { get; set; }
        public int? ContentType { get; set; }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public DateTimeOffset CreatedDateTime { get; set; }
        public DateTimeOffset LastModifiedDateTime { get; set; }
        public int SharedMode { get; set; }
        public DateTimeOffset? SharedDateTime { get; set; }
        public DateTimeOffset? LastAccessedDateTime { get; set; }
        public string Location { get; set; }
        public IEnumerable<string> Keywords { get; set; }
        public string ChartType { get; set; }
        public Dictionary<string, object> DynamicProperties { get; set; }

        public static Content FromModel(ElleLix.Historian.Models.Content model)
        {
            // A null model yields a new entity with every property at its default rather than
            // null, so FromModel never returns null.
            if (model == null)
            {
                return new Content();
            }

            // A missing ContentType falls back to the Layout value. UserName is not set here but
            // from the creator's names below.
            var entity = new Content()
            {
                Name = model.Name,
                URL = model.URL,
                ContentType = model.ContentType ?? (int)Models.ContentType.Layout,
                UserID = model.UserID,
                CreatedDateTime = model.CreatedDateTime,
                LastModifiedDateTime = model.LastModifiedDateTime,
                SharedMode = model.SharedMode,
                SharedDateTime = model.SharedDateTime,
                LastAccessedDateTime = model.LastAccessedDateTime,
                Location = model.Location,
                Keywords = model.Keywords,
                ChartType = model.ChartType
            };

            // The space is added only when a last name exists. First name F with last name L gives
            // "F L", while an empty or null last name gives just F, which may itself be null.
            if (!string.IsNullOrEmpty(model.CreatedUserLastName))
            {
                entity.UserName = model.CreatedUserFirstName + " " + model.CreatedUserLastName;
            }
            else
            {
                entity.UserName = model.CreatedUserFirstName;
            }

            // A null or empty source leaves DynamicProperties null. The copy is a new dictionary,
            // so later edits to it do not reach the model's dictionary, though the values are the
            // same objects.
            if (model.DynamicProperties is object && model.DynamicProperties.Count > 0)
            {
                var dynamicProperties = new Dictionary<string, object>();
                foreach (var keyValue in model.DynamicProperties)
                {
                    dynamicProperties.Add(keyValue.Key, keyValue.Value);
                }
                entity.DynamicProperties = dynamicProperties;
            }

            return entity;
        }
    }
}
