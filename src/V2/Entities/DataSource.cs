/*
 * Maps data sources between the API shape and the stored model. FromModel builds the outgoing
 * entity, taking the endpoint from the tenant and the token from a separately supplied key, and
 * flattens the model's extended-property dictionaries into lists. ToModel goes the other way for
 * posted data and keys each property by its upper-cased name.
 */
using ElleLix.Historian.Models;
using System;
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class DataSource
    {
        public DataSource()
        {
        }

        public Guid DataSourceId { get; set; }

        public string DataSourceName { get; set; }

        public string EndPoint { get; set; }

        public string Token { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// These lists are get-only and start empty, so FromModel fills them with Add and they are
        /// never null.
        /// </summary>
        public List<DataSourceExtendedProperty> DefaultTagExtendedProperties { get; } = new List<DataSourceExtendedProperty>();

        public List<DataSourceExtendedProperty> DataSourceExtendedProperties { get; } = new List<DataSourceExtendedProperty>();

        public DateTimeOffset LastDataReceivedTime { get; set; }

        public static DataSource FromModel(Tenant tenant, ElleLix.Historian.Models.DataSource model, string secretKey)
        {
            // A null LastDataReceivedTime becomes DateTimeOffset.MinValue because the entity
            // property is not nullable.
            var entity = new DataSource()
            {
                DataSourceId = model.DataSourceId,
                DataSourceName = model.DataSourceName,
                Token = secretKey,
                EndPoint = tenant.StorageApiEndpoint,
                Disabled = model.Disabled,
                LastDataReceivedTime = model.LastDataReceivedTime ?? DateTimeOffset.MinValue
            };

            // Only the dictionary values are used and the keys are dropped. Each value goes
            // through DataSourceExtendedProperty.FromModel, which turns a null value into an empty
            // entry instead of skipping it.
            foreach (var prop in model.DefaultTagExtendedProperties)
            {
                entity.DefaultTagExtendedProperties.Add(DataSourceExtendedProperty.FromModel(prop.Value));
            }

            foreach (var prop in model.DataSourceExtendedProperties)
            {
                entity.DataSourceExtendedProperties.Add(DataSourceExtendedProperty.FromModel(prop.Value));
            }

            return entity;
        }

        public static ElleLix.Historian.Models.DataSource ToModel(DataSourcePostParameter entity)
        {
            // Only the name and the Disabled flag are taken from the post. DataSourceId, token,
            // endpoint and last-received time are not set here.
            var model = new ElleLix.Historian.Models.DataSource()
            {
                DataSourceName = entity.DataSourceName,
                Disabled = entity.Disabled
            };

            if (entity.DefaultTagExtendedProperties != null)
            {
                foreach (var prop in entity.DefaultTagExtendedProperties)
                {
                    // Keys are upper-cased with the invariant culture, so names that differ only
                    // in case land on one key and the later one wins. For example, "unit" followed
                    // by "Unit" leaves a single "UNIT" entry that holds the second. A null
                    // PropertyName throws here.
                    model.DefaultTagExtendedProperties[prop.PropertyName.ToUpperInvariant()] = DataSourceExtendedProperty.ToModel(prop);
                }
            }

            if (entity.DataSourceExtendedProperties != null)
            {
                foreach (var prop in entity.DataSourceExtendedProperties)
                {
                    model.DataSourceExtendedProperties[prop.PropertyName.ToUpperInvariant()] = DataSourceExtendedProperty.ToModel(prop);
                }
            }

            return model;
        }
    }
}
