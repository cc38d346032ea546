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
    /// Provides extension methods for registering an OData rout using ODataPathRouteConstraint for enabling
    /// multiple routing templates and differnt handlers under the same route.
    /// </summary>
    public static class HttpRouteCollectionExtensions
    {
        /// <summary>
        /// Adds an OData service route to the configuration's <see cref="HttpRouteCollection"/> and associates it with an
        /// Entity Data Model (EDM), path handler, a collection of OData routing conventions, and a batch handler.
        /// </summary>
        /// <param name="configuration">The <see cref="HttpConfiguration"/> whose routes take the route.</param>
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

            // The route matches only once the model, path handler and conventions are in its
            // container under routeName, which the library builds with Web API's own services. It
            // also strips one trailing slash off the prefix, and registers the batch route
            // (prefix + "/$batch") before the OData route when batchHandler is not null.
            return configuration.MapODataServiceRoute(routeName, routePrefix, model, pathHandler, routingConventions, batchHandler);
        }
    }
}
