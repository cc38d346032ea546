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
    /// A Historian Tag Property Value
    /// </summary>
    public class TagPropertyValue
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
        /// Gets or sets the list of tags with the 
        /// property value.
        /// </summary>
        public virtual IEnumerable<Tag> Tags
        {
            // Tags is virtual and lists the tags that share this Name and Value.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the tag property.
        /// </summary>
        public string Value
        {
            // Value is stored as text whatever the property's type.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties. Can be used to provide non-static columns, 
        /// or to return data from other sources such as additional storage, REST and OPC DA
        /// servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }
    }
}
