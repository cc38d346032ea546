namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using ElleLix.Historian.OData.V1.Entities;
    using Microsoft.AspNet.OData;
    using Models = ElleLix.Historian.Models;
    using V1Entities = ElleLix.Historian.OData.V1.Entities;

    /// <summary>
    /// SystemParameter defines the attributes and methods that
    /// comprise the concept of system parameter.
    /// </summary>
    public class SystemParameter
    {
        /// <summary>
        /// Gets or sets name of the system parameter.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets value of the system parameter.
        /// </summary>
        public string Value
        {
            // Value is kept as a string whatever the parameter's kind, so any parsing is left to
            // the consumer.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties for the current SystemParameter.
        /// Can be used to provide computed columns in a query, or to return data
        /// from other sources such as additional storage, REST and OPC DA servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Convert a model SystemParameter.
        /// </summary>
        /// <param name="systemParameter">SystemParameter model object.</param>
        /// <returns>The converted odata SystemParameter.</returns>
        internal static SystemParameter FromModel(Models.SystemParameter systemParameter)
        {
            // This converter has no null check: a null systemParameter throws
            // NullReferenceException. Only Name and Value are copied, and DynamicProperties stays
            // null.
            return new SystemParameter
            {
                Name = systemParameter.Name,
                Value = systemParameter.Value
            };
        }
    }
}
