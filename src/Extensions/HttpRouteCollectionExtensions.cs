namespace ElleLix.Historian.ODataV2.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Batch;
    using System.Web.Http.Routing;
    using Microsoft.AspNet.OData.Batch;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.AspNet.OData.Routing;
    using Microsoft.AspNet.OData.Routing.Conventions;
    using Microsoft.OData.Edm;

    /// <summary>
    /// Provides extension methods for registering an OData route using ODataPathRouteConstraint for enabling
    /// multiple routing templates and different handlers under the same route.
    /// </summary>
    public static class HttpRouteCollectionExtensions
    {
        /// <summary>
        /// Adds an OData service route to the <see cref="HttpRouteCollection"/> and associates it with an
        /// Entity Data Model (EDM), path handler, a collection of OData routing conventions, and a batch handler.
        /// </summary>
        /// <param name="configuration">The <see cref="HttpConfiguration"/> whose <see cref="HttpRouteCollection"/> takes the route.</param>
        /// <param name="routeName">The name of the route to map.</param>
        /// <param name="routePrefix">The prefix that the OData route will handle.</param>
        /// <param name="model">The <see cref="IEdmModel"/> to use for parsing OData paths.</param>
        /// <param name="pathHandler">The <see cref="IODataPathHandler"/> to use for parsing the OData URI.</param>
        /// <param name="routingConventions">
        /// An ordered list of <see cref="IODataRoutingConvention"/> instances that define the OData routing behavior.
        /// </param>
        /// <param name="batchHandler">
        /// The <see cref="ODataBatchHandler"/> used for handling batch requests.
        /// This may be null if no batch support is needed.
        /// </param>
        /// <returns>An already registered <see cref="ODataRoute"/>.</returns>
        public static ODataRoute MapODataServiceRoute2(
            this HttpConfiguration configuration,
            string routeName,
            string routePrefix,
            IEdmModel model,
            IODataPathHandler pathHandler,
            IEnumerable<IODataRoutingConvention> routingConventions,
            ODataBatchHandler batchHandler
            )
        {
            // Only configuration is checked here. routeName must be unique, since the route
            // collection rejects a duplicate name.
            if(configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            var routes = configuration.Routes;

            if(!string.IsNullOrEmpty(routePrefix))
            {
                int lastCharacterIndex = routePrefix.Length - 1;
                // Only one trailing slash is removed: "odata/" becomes "odata", and "odata//"
                // becomes "odata/".
                if(routePrefix[lastCharacterIndex] == '/')
                {
                    //Strip off / at the end
                    routePrefix = routePrefix.Substring(0, routePrefix.Length - 1);
                }
            }

            // The batch route is registered before the OData route, so "$batch" under the prefix
            // reaches the batch handler first.
            if(batchHandler != null)
            {
                // Batch parts are dispatched through the route with this name, so it must match
                // the name of the route mapped below.
                batchHandler.ODataRouteName = routeName;
                // The prefix "odata" gives "odata/$batch". An empty prefix, or "/" after
                // stripping, gives "$batch".
                var batchRouteTemplate = string.IsNullOrEmpty(routePrefix) ? ODataRouteConstants.Batch : routePrefix + "/" + ODataRouteConstants.Batch;
                routes.MapHttpBatchRoute(routeName + "Batch", batchRouteTemplate, batchHandler);
            }

            // The route matches only once the model, path handler and conventions are in its
            // container under routeName, which the library builds with Web API's own services; it
            // then adds the route with a constraint keyed by routeName. The batch route is above.
            return configuration.MapODataServiceRoute(routeName, routePrefix, model, pathHandler, routingConventions, null);
        }
    }
}
