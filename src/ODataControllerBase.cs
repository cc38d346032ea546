/*
 * Provides the shared base for OData controllers: process-wide service factories and an on-premise
 * switch, identity checks over claims and Windows roles, request URL helpers, and navigation-link
 * builders used while configuring the EDM model. Static Initialize must run before any controller
 * is constructed, because the constructor reads the task factory to capture the tenant resolvers.
 * Each link builder registers a factory that runs at serialization time. It reads key, count and
 * type properties from each entity, escapes string keys through EncodeKeyValue, and composes an
 * entity-set/key/navigation URL. DecodeKeyValue is the matching decoding step for incoming key
 * text. IsOnPremise changes key escaping, authorization and whether the Windows caller is
 * impersonated.
 */
using ElleLix.Historian.DataModel;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Linq.Expressions;
using System.Web;
using Microsoft.OData.UriParser.Aggregation;
using System.Security.Claims;
using static ElleLix.Historian.ODataV2.ODataControllerBase;

namespace ElleLix.Historian.ODataV2 {
  public abstract class ODataControllerBase : ODataController {
    protected const int MaxTop = 5000;
    protected const int MaxSearchTop = 101;
    /// <summary>
    /// These static factories are shared by every controller instance; a later Initialize call
    /// replaces them for all controllers.
    /// </summary>
    private static IRepositoryFactory repositoryFactory;
    private static ITaskFactory taskFactory;
    private static ICacheFactory cacheFactory;
    private static IAnalyticsFactory analyticsFactory;
    private WindowsImpersonationContext context;

    /// <summary>
    /// When true, EncodeKeyValue and DecodeKeyValue add extra quote and plus handling,
    /// IsUserAuthorized requires a Windows role, and ImpersonateUser switches to the caller's
    /// Windows identity.
    /// </summary>
    public static bool IsOnPremise { get; set; }

    protected ODataControllerBase() {
      // Only the repository and task factories are checked here; the cache and analytics factories
      // may still be null after Initialize.
      if (repositoryFactory is null || taskFactory is null) {
        throw new Exception("Controller not initialized, please call Initialize(IRepositoryFactory, ITaskFactory) before creating the controller.");
      }
      // The resolvers are copied from the task factory at construction, so an instance keeps the
      // ones present when it was created.
      this.GetTenant = taskFactory.GetTenant;
      this.GetTenantAsync = taskFactory.GetTenantAsync;
    }

    public IRepositoryFactory RepositoryFactory { get { return repositoryFactory; } }

    public ITaskFactory TaskFactory { get { return taskFactory; } }

    public ICacheFactory CacheFactory { get { return cacheFactory; } }

    public IAnalyticsFactory AnalyticsFactory { get { return analyticsFactory; } }

    protected TenantResolver GetTenant { get; set; }

    protected AsyncTenantResolver GetTenantAsync { get; set; }

    /// <summary>
    /// Must be called once before any controller is created, otherwise the constructor throws;
    /// analyticsFactory is optional and stays null when omitted.
    /// </summary>
    public static void Initialize(IRepositoryFactory repositoryFactory, ITaskFactory taskFactory, ICacheFactory cacheFactory, IAnalyticsFactory analyticsFactory = null) {
      ODataControllerBase.repositoryFactory = repositoryFactory;
      ODataControllerBase.taskFactory = taskFactory;
      ODataControllerBase.cacheFactory = cacheFactory;
      ODataControllerBase.analyticsFactory = analyticsFactory;
    }

    public static bool IsAPIKeyUser(IPrincipal principal) {
      // A principal whose identity is not claims-based, or that has no claims, is never treated as
      // an API key user.
      if (!(principal.Identity is ClaimsIdentity claimsIdentity)) {
        return false;
      }

      if (claimsIdentity.Claims is null || !claimsIdentity.Claims.Any()) {
        return false;
      }

      // Only the first claim of type "identitytype" (case-insensitive) is considered; its value
      // must equal "si" ignoring case.
      string identityType = claimsIdentity.Claims.FirstOrDefault(c => c.Type.Equals("identitytype", StringComparison.OrdinalIgnoreCase))?.Value;

      if (!string.IsNullOrWhiteSpace(identityType) && identityType.Equals("si", StringComparison.OrdinalIgnoreCase)) {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Every role claim is examined, whether its type is the standard role URI or "role", so a user
    /// whose Administrator role is not the first role claim is still reported as admin.
    /// </summary>
    public static bool IsAdminUser(IPrincipal principal) {
      if (!(principal.Identity is ClaimsIdentity claimsIdentity)) {
        return false;
      }

      if (claimsIdentity.Claims is null || !claimsIdentity.Claims.Any()) {
        return false;
      }

      string roleClaim = claimsIdentity.Claims.FirstOrDefault(c => (c.Type.Equals(ClaimTypes.Role, StringComparison.OrdinalIgnoreCase) || c.Type.Equals("role", StringComparison.OrdinalIgnoreCase)) && "Administrator".Equals(c.Value, StringComparison.OrdinalIgnoreCase))?.Value;

      if (!string.IsNullOrWhiteSpace(roleClaim) && roleClaim.Equals("Administrator", StringComparison.OrdinalIgnoreCase)) {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Used behind a forwarding host: the X-WWOFunnelHost header's host and path prefix replace the
    /// OData URI's host. If the header has a path "/hist/" and the OData URI has path and query
    /// "/odata/Tags?$top=5", the result is on the funnel host with "/hist/odata/Tags?$top=5".
    /// </summary>
    public static Uri ReplaceODataHost(HttpRequestMessage request, Uri odataUri) {
      IEnumerable<string> funnelHosts = null;
      if (odataUri != null && request.Headers.TryGetValues("X-WWOFunnelHost", out funnelHosts)) {
        // Only the first value of the header is used.
        string funnelHost = funnelHosts.FirstOrDefault();
        UriBuilder funnelHostUriBuilder = new UriBuilder(funnelHost);
        // The trailing slash is trimmed so the prefix and PathAndQuery join with a single slash; a
        // rooted relative path makes the Uri constructor replace the base path entirely.
        return new Uri(funnelHostUriBuilder.Uri, funnelHostUriBuilder.Path.TrimEnd(new char[] { '/' }) + odataUri.PathAndQuery + odataUri.Fragment);
      }
      // Without the header, or when odataUri is null, the input is returned unchanged.
      return odataUri;
    }

    /// <summary>
    /// Binds the raw query option dictionary to the model, element type and navigation source of
    /// the given query context.
    /// </summary>
    public static ODataQueryOptionParser BuildQueryOptionParser(ODataQueryContext context, Dictionary<string, string> queryOptions) {
      return new ODataQueryOptionParser(context.Model, context.ElementType, context.NavigationSource, queryOptions);
    }

    /// <summary>
    /// For each named navigation property, registers a link of the form EntitySet(key)/Navigation,
    /// with the key read from the serialized entity.
    /// </summary>
    protected static void BuildNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyProperty, string[] navigationPropertyNames) where TEntityType : class {
      EntityTypeConfiguration<TEntityType> entity = set.EntityType;
      foreach (var navigationName in navigationPropertyNames) {
        // Single throws if the entity type has no navigation property with this name, or more than
        // one.
        var navigationProperty = entity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object keyObject;
          // A missing key property becomes an empty string, which EncodeKeyValue returns
          // unchanged.
          keyObject = context.EdmObject.TryGetPropertyValue(keyProperty, out keyObject) ? keyObject : string.Empty;
          var encodedKeyValue = EncodeKeyValue(keyObject);
          var keyValues = new[] { new KeyValuePair<string, object>(keyProperty, encodedKeyValue) };
          return new Uri(context.Url.CreateODataLink(
              new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet),
              new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource),
              new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource)));
        }, false);
      }
    }


    /// <summary>
    /// Builds a two-part key: the first part is the fixed keyPropertyValue for every entity, and
    /// the second is read from the entity under valuePropertyName.
    /// </summary>
    protected static void BuildCompositeNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyPropertyName, string keyPropertyValue, string valuePropertyName, string[] navigationPropertyNames) where TEntityType : class {
      EntityTypeConfiguration<TEntityType> entity = set.EntityType;
      foreach (var navigationName in navigationPropertyNames) {
        var navigationProperty = entity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object keyObject;
          // Unlike the single-key builders, this value is put into the key as read, without
          // EncodeKeyValue.
          keyObject = context.EdmObject.TryGetPropertyValue(valuePropertyName, out keyObject) ? keyObject : string.Empty;
          var keyValues = new[] { new KeyValuePair<string, object>(keyPropertyName, keyPropertyValue), new KeyValuePair<string, object>(valuePropertyName, keyObject) };
          return new Uri(context.Url.CreateODataLink(
              new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet),
              new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource),
              new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource)));
        }, false);
      }
    }

    /// <summary>
    /// Like the composite builder, but both key parts come from the entity and only the value part
    /// is escaped; the link also carries a search query string.
    /// </summary>
    protected static void BuildSearchCompositeNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyPropertyName, string valuePropertyName, string[] navigationPropertyNames) where TEntityType : class {
      EntityTypeConfiguration<TEntityType> entity = set.EntityType;
      foreach (var navigationName in navigationPropertyNames) {
        var navigationProperty = entity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object valueObject;
          valueObject = context.EdmObject.TryGetPropertyValue(valuePropertyName, out valueObject) ? valueObject : string.Empty;
          var encodeValueObject = EncodeKeyValue(valueObject);
          object keyObject;
          keyObject = context.EdmObject.TryGetPropertyValue(keyPropertyName, out keyObject) ? keyObject : string.Empty;
          var keyValues = new[] { new KeyValuePair<string, object>(keyPropertyName, keyObject), new KeyValuePair<string, object>(valuePropertyName, encodeValueObject) };

          string link = context.Url.CreateODataLink(new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet), new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource), new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource));

          object countObject;
          // A missing Count falls back to 100, so the link ends with "?$top=100&q=..."; a present
          // Count of 0 gives "$top=0", since only an empty string triggers the default.
          countObject = context.EdmObject.TryGetPropertyValue("Count", out countObject) ? countObject : string.Empty;
          if (countObject.ToString() == string.Empty) {
            countObject = 100;
          }

          // The q parameter repeats the search text of the current request, URL-encoded.
          TagSuggestQueryParameters tagSuggestQueryParam = OData.QueryHelper.BuildSuggestQuery(context.Request);
          return new Uri($"{link}" +
              $"?$top={countObject}&q={HttpUtility.UrlEncode(tagSuggestQueryParam.Query)}");
        }, false);
      }
    }

    /// <summary>
    /// Same key construction as the overload above, but GenerateUri builds the query string with
    /// the caller's filter and an optional Type parameter.
    /// </summary>
    protected static void BuildSearchCompositeNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyPropertyName, string valuePropertyName, string[] navigationPropertyNames, string filter) where TEntityType : class {
      EntityTypeConfiguration<TEntityType> entity = set.EntityType;
      foreach (var navigationName in navigationPropertyNames) {
        var navigationProperty = entity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object valueObject;
          valueObject = context.EdmObject.TryGetPropertyValue(valuePropertyName, out valueObject) ? valueObject : string.Empty;
          var encodeValueObject = EncodeKeyValue(valueObject);
          object keyObject;
          keyObject = context.EdmObject.TryGetPropertyValue(keyPropertyName, out keyObject) ? keyObject : string.Empty;
          var keyValues = new[] { new KeyValuePair<string, object>(keyPropertyName, keyObject), new KeyValuePair<string, object>(valuePropertyName, encodeValueObject) };

          string link = context.Url.CreateODataLink(new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet), new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource), new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource));

          return GenerateUri<TEntityType>(context, filter, link);
        }, false);
      }
    }

    /// <summary>
    /// After the link is built, every occurrence of replaceController anywhere in the URL text is
    /// replaced, not only the controller segment.
    /// </summary>
    protected static void BuildNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyProperty, string[] navigationPropertyNames, string replaceController, string replaceControllerWith) where TEntityType : class {
      EntityTypeConfiguration<TEntityType> entity = set.EntityType;
      foreach (var navigationName in navigationPropertyNames) {
        var navigationProperty = entity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object keyObject;
          keyObject = context.EdmObject.TryGetPropertyValue(keyProperty, out keyObject) ? keyObject : string.Empty;
          var encodedKeyValue = EncodeKeyValue(keyObject);
          var keyValues = new[] { new KeyValuePair<string, object>(keyProperty, encodedKeyValue) };
          return new Uri(context.Url.CreateODataLink(
              new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet),
              new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource),
              new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource)
          ).Replace(replaceController, replaceControllerWith));
        }, false);
      }
    }

    /// <summary>
    /// Looks up the navigation properties on the base entity type rather than on the set's own
    /// type. A set whose type has no base type gets no links registered.
    /// </summary>
    protected static void BuildBaseNavigationLink<TEntityType>(EntitySetConfiguration<TEntityType> set, string keyProperty, string[] navigationPropertyNames, string replaceController, string replaceControllerWith) where TEntityType : class {
      EntityTypeConfiguration baseEntity = set.EntityType.BaseType;
      if (null == baseEntity) {
        return;
      }

      foreach (var navigationName in navigationPropertyNames) {
        var navigationProperty = baseEntity.NavigationProperties.Single(np => np.Name == navigationName);
        set.HasNavigationPropertyLink(navigationProperty, (context, navigation) => {
          object keyObject;
          keyObject = context.EdmObject.TryGetPropertyValue(keyProperty, out keyObject) ? keyObject : string.Empty;
          var encodedKeyValue = EncodeKeyValue(keyObject);
          var keyValues = new[] { new KeyValuePair<string, object>(keyProperty, encodedKeyValue) };
          var link = context.Url.CreateODataLink(
              new EntitySetSegment(context.SerializerContext.NavigationSource as IEdmEntitySet),
              new KeySegment(keyValues, context.StructuredType as IEdmEntityType, context.NavigationSource),
              new NavigationPropertySegment(navigation, context.SerializerContext.NavigationSource)
          );
          return new Uri(link.Replace(replaceController, replaceControllerWith));
        }, false);
      }
    }

    /// <summary>
    /// Only non-blank strings are escaped; other key types, and blank or whitespace strings, come
    /// back as they were. Strings are URL-encoded twice, so a space in "a b" becomes "a+b" and then
    /// "a%2bb".
    /// </summary>
    protected static object EncodeKeyValue(object keyValue) {
      if (keyValue.GetType() == typeof(string) && !string.IsNullOrWhiteSpace(keyValue.ToString())) {
        if (IsOnPremise) {
          // On premise, quotes and plus signs are percent-escaped first, so the double encoding
          // then turns "'" into "%252527".
          keyValue = keyValue.ToString().Replace("'", "%27");
          keyValue = keyValue.ToString().Replace("+", "%2b");
        }

        // HttpUtility.UrlEncode leaves parentheses untouched, so keys containing them get an extra
        // Uri.EscapeDataString pass before the two URL-encodings.
        if (keyValue.ToString().Contains('(') || keyValue.ToString().Contains(')')) {
          return HttpUtility.UrlEncode(HttpUtility.UrlEncode(Uri.EscapeDataString(keyValue.ToString())));
        }
        else {
          return HttpUtility.UrlEncode(HttpUtility.UrlEncode(keyValue.ToString()));
        }
      }

      return keyValue;
    }

    /// <summary>
    /// Decodes incoming key text in layers. Null, empty and whitespace values are returned as
    /// given.
    /// </summary>
    protected static string DecodeKeyValue(string keyValue) {
      if (!string.IsNullOrWhiteSpace(keyValue)) {
        if (IsOnPremise) {
          // On premise, a doubly encoded quote or plus marker triggers one extra
          // Uri.UnescapeDataString pass before the general decoding.
          if (keyValue.Contains("%2527") || keyValue.Contains("%252b")) {
            keyValue = Uri.UnescapeDataString(keyValue);
          }
        }

        // A doubly encoded parenthesis marks a key that took the extra escaping pass in
        // EncodeKeyValue, so one more unescape is applied before URL-decoding.
        if (keyValue.Contains("%2528") || keyValue.Contains("%2529")) {
          return HttpUtility.UrlDecode(Uri.UnescapeDataString(keyValue));
        }
        else {
          return HttpUtility.UrlDecode(keyValue);
        }
      }

      return keyValue;
    }

    /// <summary>
    /// On premise the user must be in one of the three listed Windows roles. Otherwise this check
    /// always passes.
    /// </summary>
    protected bool IsUserAuthorized() {
      if (IsOnPremise) {
        if (User.IsInRole("aaAdministrators") || User.IsInRole("aaPowerUsers") || User.IsInRole("aaUsers")) {
          return true;
        }

        return false;
      }

      return true;
    }

    /// <summary>
    /// Stores the impersonation context on this controller instance; each call must be paired with
    /// UndoImpersonateUser. The cast throws if the user's identity is not a WindowsIdentity.
    /// </summary>
    protected void ImpersonateUser() {
      if (IsOnPremise) {
        // It is required that we impersonate the user and return IIS security context before we call TaskFactory 
        WindowsIdentity windowsIdentity = (WindowsIdentity)this.User.Identity;
        this.context = windowsIdentity.Impersonate();
      }
    }

    /// <summary>
    /// Does nothing when no impersonation was started on this instance.
    /// </summary>
    protected void UndoImpersonateUser() {
      if (IsOnPremise && this.context != null) {
        this.context.Undo();
      }
    }

    protected string GetBaseUrl() {
      Uri requestUri = this.Request.RequestUri;
      string portServer = requestUri.Scheme + "://" + requestUri.Host;
      if (!requestUri.IsDefaultPort) {
        portServer = portServer + ":" + requestUri.Port;
      }

      return portServer;
    }

    /// <summary>
    /// Returns -1 for the scheme's default port unless suppressDefaultPort is false, in which case
    /// the actual port number is returned.
    /// </summary>
    protected int GetPort(bool suppressDefaultPort = true) {
      Uri requestUri = this.Request.RequestUri;
      if (requestUri.IsDefaultPort && suppressDefaultPort) {
        return -1;
      }

      return requestUri.Port;

    }

    protected IEnumerable<T> ApplySkipAndTop<T>(IEnumerable<T> resources, int skip, int top) {

      return resources.Take(skip + top);
    }

    private static string GetTypeValue<TEntityType>(ResourceContext<TEntityType> context) where TEntityType : class {
      object typeObject;
      context.EdmObject.TryGetPropertyValue("Type", out typeObject);
      if (typeObject is null) {
        return null;
      }

      return typeObject.ToString();
    }

    /// <summary>
    /// Builds the search query string for the filtered search links. It holds $top from Count (100
    /// when absent or blank), q from the request's search text, and Type when the entity has a
    /// non-blank one.
    /// </summary>
    private static Uri GenerateUri<TEntityType>(ResourceContext<TEntityType> context, string filter, string link) where TEntityType : class {
      object countObject;
      countObject = context.EdmObject.TryGetPropertyValue("Count", out countObject) ? countObject : string.Empty;
      if (string.IsNullOrWhiteSpace(countObject.ToString())) {
        countObject = 100; // default value if not provided
      }

      // This text starts with "&", and the caller's filter lands verbatim between the link path
      // and it. A filter that does not begin with "?" therefore leaves the URL without a
      // query-string start.
      string searchUrl = string.Format("&$top={0}", countObject);
      TagSuggestQueryParameters tagSuggestQueryParam = OData.QueryHelper.BuildSuggestQuery(context.Request);
      searchUrl = searchUrl + "&q=" + HttpUtility.UrlEncode(tagSuggestQueryParam.Query);

      object typeObject;
      // A missing or blank Type adds nothing, so Type appears only for entities that carry a
      // value.
      typeObject = context.EdmObject.TryGetPropertyValue("Type", out typeObject) ? typeObject : string.Empty;
      if (!string.IsNullOrWhiteSpace(typeObject?.ToString())) {
        searchUrl = searchUrl + string.Format("&Type={0}", typeObject);
      }

      return new Uri(link + filter + searchUrl);
    }
  }
}
