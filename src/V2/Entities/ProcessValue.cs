namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Net.Http;
    using ElleLix.Historian.OData.V1.Entities;
    using Models = ElleLix.Historian.Models;

    /// <summary>
    /// ProcessValue defines the attributes and methods that
    /// comprise the concept of historical process data.
    /// </summary>
    public class ProcessValue
    {
        /// <summary>
        /// Gets or sets fully qualified name.
        /// </summary>
        public string FQN
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets timestamp for the current process value
        /// Column DateTime.
        /// </summary>
        public DateTimeOffset DateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets opc quality.
        /// </summary>
        public int OpcQuality
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets value.
        /// Value from the process data.
        /// </summary>
        public double? Value
        {
            // Value is nullable so a reading can be returned with no numeric value and only Text
            // set.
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
        /// Gets or sets dynamic properties for the current process data.
        /// Can be used to provide computed columns in a query, or to return data
        /// from other sources such as additional storage, REST and OPC DA servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Convert a model ProcessValue to a odata ProcessValue
        /// </summary>
        /// <param name="model">ProcessValue model object.</param>
        /// <param name="query">The historian query.</param>
        /// <returns>odata ProcessValue.</returns>
        public static ProcessValue FromModel(Models.ProcessValue model, Models.HistorianQueryParameter query)
        {
            // This converter has no null check: a null model throws NullReferenceException, so
            // callers must filter nulls first. Value and Text are copied as they are, so either
            // may be null. DynamicProperties stays null.
            return new ProcessValue
            {
                FQN = model.FullyQualifiedName,
                DateTime = model.DateTime,
                OpcQuality = model.OpcQuality,
                Value = model.Value,
                Text = model.StringValue,
            };
        }
    }
}
