namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using ElleLix.Historian.OData.V1.Entities;
    using Microsoft.AspNet.OData;

    /// <summary>
    /// Extended property infomation for a tag.
    /// </summary>
    public class TagExtendedProperty
    {
        /// <summary>
        /// Gets or sets the fully qualified name.
        /// </summary>
        public string FQN
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the property name.
        /// </summary>
        public string PropertyName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets value.
        /// </summary>
        public double? Value
        {
            // Value and Text are both optional, so a property may carry either one.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets text.
        /// </summary>
        public string Text
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets property type.
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties. Can be used to provide non-static columns, 
        /// or to return data from other sources such as additional storage, REST and OPC DA servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Convert the model Tag extended property.
        /// </summary>
        /// <param name="model">TagExtendedProperty model.</param>
        /// <returns>The converted TagExtendedProperty entity.</returns>
        public static TagExtendedProperty FromModel(ElleLix.Historian.Models.TagExtendedProperty model)
        {
            // A null model gives an empty entity, not null. ToModel does the opposite and maps
            // null to null.
            if (model == null)
            {
                return new TagExtendedProperty();
            }
            // DynamicProperties is not copied and stays null on the entity.
            return new TagExtendedProperty
            {
                FQN = model.FullyQualifiedName,
                PropertyName = model.PropertyName,
                Value = model.Value,
                Text = model.Text,
                Type = model.Type
            };
        }

        /// <summary>
        /// Convert the odata entity to a model.
        /// </summary>
        /// <param name="entity">odata Entity.</param>
        /// <returns>Model.</returns>
        public static ElleLix.Historian.Models.TagExtendedProperty ToModel(TagExtendedProperty entity)
        {
            // Null maps to null, so null entries stay null when a list is converted item by item.
            if (entity == null)
            {
                return null;
            }

            // FQN maps back to FullyQualifiedName. DynamicProperties has no model counterpart here
            // and is dropped.
            return new ElleLix.Historian.Models.TagExtendedProperty
            {
                FullyQualifiedName = entity.FQN,
                PropertyName = entity.PropertyName,
                Value = entity.Value,
                Text = entity.Text,
                Type = entity.Type
            };
        }
    }
}
