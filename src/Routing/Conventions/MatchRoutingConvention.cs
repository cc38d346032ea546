namespace ElleLix.Historian.ODataV2.Routing.Conventions
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using ElleLix.Historian.ODataV2.Extensions;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.AspNet.OData.Routing;
    using Microsoft.AspNet.OData.Routing.Conventions;
    using Microsoft.OData.UriParser;
    using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

    /// <summary>
    /// Matches routes to a controller and action based on template
    /// this similar to the default routing for ODL 5.2.0 convention with the minor tweaks
    /// 1. appends Controller to the controller name
    /// 2. lets PUT route to default convention.
    /// </summary>
    public class MatchRoutingConvention : IODataRoutingConvention
    {
        /// <summary>
        /// Route name to controller suffix mapping.
        /// </summary>
        private Dictionary<string, string> routeVersionSuffixMapping = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary of all routename and their expected controller suffix for the controller to be found.
        /// To be used if we consider versioning as part of route name going forward.
        /// </summary>
        /// <value> the route name-version suffix mapping.</value>
        public Dictionary<string, string> RouteVersionSuffixMapping
        {
            get
            {
                // The live dictionary is returned, not a copy, so callers add route-name entries
                // to it directly.
                return this.routeVersionSuffixMapping;
            }
        }

        /// <summary>
        /// Selects the given action on the destination controller based on the given arguments.
        /// </summary>
        /// <param name="odataPath">The OData path.</param>
        /// <param name="controllerContext">The controller context.</param>
        /// <param name="actionMap">The action map.</param>
        /// <returns>The name of the selected action.</returns>
        /// <remarks>Since there is no match convention for GET  exiting default behavior should work
        ///  for other action like OPTIONS, HEAD ?</remarks>
        public string SelectAction(ODataPath odataPath,
            HttpControllerContext controllerContext,
            ILookup<string, HttpActionDescriptor> actionMap)
        {
            // Returning null tells Web API OData that this convention picks no action, so the next
            // convention in the list is tried.
            return null;
        }

        /// <summary>
        /// Selects the destination controller for the given OData path and HTTP request.
        /// </summary>
        /// <param name="odataPath">The OData path.</param>
        /// <param name="request">The OData request.</param>
        /// <returns>The name of the selected controller.</returns>
        public string SelectController(ODataPath odataPath, HttpRequestMessage request)
        {
            string routeName = request.ODataProperties().RouteName;
            // An empty path gives null here, which then fails the EntitySetSegment test below.
            var firstSegment = odataPath.Segments.FirstOrDefault();
            // The controller is chosen the same way whether or not the route name is mapped.
            if(string.IsNullOrEmpty(routeName) || !this.routeVersionSuffixMapping.ContainsKey(routeName))
            {
                // Only entity-set paths are handled. Singletons, operations and metadata return
                // null and fall through to other conventions.
                if(!(firstSegment is EntitySetSegment))
                {
                    return null;
                }
                // The name is the entity set plus "V2": "Tags" gives "TagsV2", which Web API
                // resolves to TagsV2Controller.
                return string.Format("{0}V2", firstSegment.Identifier);
            }
            else
            {
                if(!(firstSegment is EntitySetSegment))
                {
                    return null;
                }
                return string.Format("{0}V2", firstSegment.Identifier);
            }
        }
    }
}
