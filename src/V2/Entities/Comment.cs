using System;
using System.Collections.Generic;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// OData V2 Entity for Comment
    /// </summary>
    public class Comment
    {
        /// <summary>
        /// Id for the Comment
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Username of the user who created the Comment
        /// </summary>
        public string CreatedUserName { get; set; }

        /// <summary>
        /// Shared mode of the Comment
        /// </summary>
        public string SharedMode { get; set; }

        /// <summary>
        /// Shared time of the Comment
        /// </summary>
        public DateTimeOffset? SharedTime { get; set; }

        /// <summary>
        /// Location of the Comment
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Created date of the Comment
        /// </summary>
        public DateTimeOffset DateCreated { get; set; }

        /// <summary>
        /// Text of the Comment
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Modified date of the Comment
        /// </summary>
        public DateTimeOffset DateModified { get; set; }

        /// <summary>
        /// Type of the Comment
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// User Id of the user who created the Comment
        /// </summary>
        public string CreatedUserId { get; set; }

        /// <summary>
        /// Dictionary of dynamic properties about the Comment
        /// </summary>
        public Dictionary<string, object> DynamicProperties { get; set; }

        /// <summary>
        /// Converts an instance of Model.Comment to OData v2 Entity
        /// </summary>
        /// <param name="model">Comment Model</param>
        /// <returns>Comment entity</returns>
        public static Comment FromModel(Models.Comment model)
        {
            // A null model yields an empty entity instead of null, so callers always get an object
            // back.
            if (model == null)
            {
                return new Comment();
            }

            var entity = new Comment()
            {
                Id = model.Id,
                DateCreated = model.DateCreated,
                SharedMode = model.SharedMode,
                SharedTime = model.SharedTime,
                Location = model.Location,
                Text = model.Text,
                DateModified = model.DateModified,
                CreatedUserId = model.CreatedUserId,
                Type = model.Type
            };

            // The family name decides the format: "Ann" and "Lee" give "Ann Lee"; with no family
            // name only the given name is used, which may itself be null.
            if (!string.IsNullOrEmpty(model.CreatedUserFamilyName))
            {
                entity.CreatedUserName = model.CreatedUserGivenName + " " + model.CreatedUserFamilyName;
            }
            else
            {
                entity.CreatedUserName = model.CreatedUserGivenName;
            }

            //We'll add DynamicProperties only if the model has a dictionary
            if (model.DynamicProperties != null && model.DynamicProperties.Count >= 0)
            {
                // The dictionary is assigned, not copied, so entity and model share the same
                // instance.
                entity.DynamicProperties = model.DynamicProperties;
            }

            return entity;
        }
    }
}
