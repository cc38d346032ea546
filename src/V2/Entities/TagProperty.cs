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
    /// Entity class for TagProperty
    /// </summary>
    public class TagProperty
    {
        /// <summary>
        /// Gets or sets the name of the tag property.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties for the current TagProperty.
        /// Can be used to provide computed columns in a query, or to return data
        /// from other sources such as additional storage, REST and OPC DA servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the property.
        /// </summary>
        public string Type
        {
            // Type holds the type as a string name, not as a CLR type.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value indicating whether the
        /// property is read only.
        /// </summary>
        public bool ReadOnly
        {
            // ReadOnly defaults to false when not set, so a property is writable unless marked
            // otherwise.
            get;
            set;
        }
    }
}
