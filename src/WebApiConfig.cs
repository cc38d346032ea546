namespace ElleLix.Historian.ODataV2
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Web.Http;
    using ElleLix.Historian.DataModel;
    using ElleLix.Historian.OData;
    using ElleLix.Historian.ODataV2.Routing.Conventions;
    using ElleLix.Historian.ODataV2.Serializer;
    using Microsoft.AspNet.OData.Batch;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.AspNet.OData.Formatter;
    using Microsoft.AspNet.OData.Formatter.Serialization;
    using Microsoft.AspNet.OData.Query;
    using Microsoft.AspNet.OData.Routing;
    using Microsoft.AspNet.OData.Routing.Conventions;
    using Microsoft.OData;
    using Microsoft.OData.Edm;

    /// <summary>
    /// The start: configures Web API and the OData route of API V2. The host calls it once.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// The route's name.
        /// </summary>
        public const string RouteName = "HistorianODataV2";

        /// <summary>
        /// The route's prefix, two segments before the entity set.
        /// </summary>
        public const string RoutePrefix = "Historian/v2";

        /// <summary>
        /// Registers the controllers' model, routing, serializers and batch handler on the
        /// server's configuration, and hands the host's factories to the controllers.
        /// </summary>
        public static void Register(HttpServer server, IRepositoryFactory repositoryFactory, ITaskFactory taskFactory, ICacheFactory cacheFactory, IAnalyticsFactory analyticsFactory, bool isOnPremise, string skipTokenSecret)
        {
            ODataControllerBase.Initialize(repositoryFactory, taskFactory, cacheFactory, analyticsFactory);
            ODataControllerBase.IsOnPremise = isOnPremise;
            ODataEncryptDecryptHelper.Initialize(skipTokenSecret);

            var config = server.Configuration;
            config.Count().Filter().OrderBy().Expand().Select().SkipToken().MaxTop(null);

            // OData formatters registered here keep Web API's JSON formatter behind them, which
            // reads the bodies whose types are not in the model (POST Tags, Contents, News).
            config.Formatters.InsertRange(0, ODataMediaTypeFormatters.Create());

            var model = BuildModel(config);
            var conventions = ODataRoutingConventions.CreateDefault();
            conventions.Insert(0, new MatchRoutingConvention());

            // MapODataServiceRoute2 (Extensions) puts only the model, path handler and conventions
            // in the route's service container; this route's container also needs the serializer
            // provider and the skip-token handler, which only this call takes.
            config.MapODataServiceRoute(RouteName, RoutePrefix, builder => builder
                .AddService(ServiceLifetime.Singleton, sp => model)
                .AddService<IODataPathHandler>(ServiceLifetime.Singleton, sp => new DefaultODataPathHandler())
                .AddService(ServiceLifetime.Singleton, sp => conventions.AsEnumerable())
                .AddService<ODataSerializerProvider>(ServiceLifetime.Singleton, sp => new ProcessODataSerializerProvider(sp))
                .AddService<ODataBatchHandler>(ServiceLifetime.Singleton, sp => new DefaultODataBatchHandler(server))
                .AddService<SkipTokenHandler>(ServiceLifetime.Singleton, sp => new ActionSkipTokenHandler()));
        }

        /// <summary>
        /// The actions read $skiptoken themselves (the encrypted token of their store's next page),
        /// so the query options leave it alone; the library's own next links stay as they are.
        /// </summary>
        private sealed class ActionSkipTokenHandler : DefaultSkipTokenHandler
        {
            public override IQueryable ApplyTo(IQueryable query, SkipTokenQueryOption skipTokenQueryOption)
            {
                return query;
            }

            public override IQueryable<T> ApplyTo<T>(IQueryable<T> query, SkipTokenQueryOption skipTokenQueryOption)
            {
                return query;
            }
        }

        private static IEdmModel BuildModel(HttpConfiguration config)
        {
            var builder = new ODataConventionModelBuilder(config);
            var controllers = typeof(WebApiConfig).Assembly.GetTypes()
                .Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
            foreach (var controller in controllers)
            {
                var configure = controller.GetMethod("ConfigureEntity", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly, null, new[] { typeof(ODataModelBuilder) }, null);
                configure?.Invoke(null, new object[] { builder });
            }

            return builder.GetEdmModel();
        }
    }
}
