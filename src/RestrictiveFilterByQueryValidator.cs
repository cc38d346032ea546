/*
 * Validates $filter queries as the base OData filter validator does, while recording the distinct
 * names of the single-value properties the filter reads in QueryProperties.
 */
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Query.Validators;
using Microsoft.OData.UriParser;
using ElleLix.Historian.ODataV2;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ElleLix.Historian.ODataV2
{

    public class RestrictiveFilterByQueryValidator : FilterQueryValidator
    {
        /// <summary>
        /// Grows with each validation run on this instance, and no code here clears it.
        /// </summary>
        internal List<String> QueryProperties { get; set; } = new List<String>();

        public RestrictiveFilterByQueryValidator(DefaultQuerySettings defaultQuerySettings) : base(defaultQuerySettings)
        {
        }

        public override void ValidateSingleValuePropertyAccessNode(SingleValuePropertyAccessNode propertyAccessNode, ODataValidationSettings settings)
        {
            // The Contains check keeps each name once, even when a filter reads the same property
            // several times.
            if (!QueryProperties.Contains(propertyAccessNode.Property.Name))
            {
                QueryProperties.Add(propertyAccessNode.Property.Name);
            }

            // The name is recorded before base validation, so it stays in the list even if the
            // base call throws.
            base.ValidateSingleValuePropertyAccessNode(propertyAccessNode, settings);
        }

    }

}
