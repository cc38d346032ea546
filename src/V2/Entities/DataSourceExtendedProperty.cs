/*
 * Converts one record of name, value, type and operation between the API entity and the stored
 * model in both directions. Neither conversion carries DynamicProperties across.
 */
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// Represents a Data Source extended property identified by a propertyName and propertyValue.
    /// </summary>
    public class DataSourceExtendedProperty
    {
        public DataSourceExtendedProperty()
        {
        }

        public string PropertyName { get; set; }

        public string PropertyValue { get; set; }

        public string Type { get; set; }

        public string Operation { get; set; }

        /// <summary>
        /// Gets or sets the set of dynamic properties.
        /// </summary>
        public Dictionary<string, object> DynamicProperties { get; set; }

        public static DataSourceExtendedProperty FromModel(ElleLix.Historian.Models.DataSourceExtendedProperty model)
        {
            // A null model gives an empty entity rather than null, so callers that build lists
            // still get one entry per source value.
            if (model == null)
            {
                return new DataSourceExtendedProperty();
            }

            return new DataSourceExtendedProperty()
            {
                PropertyName = model.PropertyName,
                PropertyValue = model.PropertyValue,
                Operation = model.Operation,
                Type = model.Type
            };
        }

        public static ElleLix.Historian.Models.DataSourceExtendedProperty ToModel(DataSourceExtendedProperty entity)
        {
            // Unlike FromModel, this maps a null entity to null rather than to an empty model.
            if (entity == null)
            {
                return null;
            }

            return new ElleLix.Historian.Models.DataSourceExtendedProperty()
            {
                PropertyName = entity.PropertyName,
                PropertyValue = entity.PropertyValue,
                Operation = entity.Operation,
                Type = entity.Type
            };
        }
    }
}
