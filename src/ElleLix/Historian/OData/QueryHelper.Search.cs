/*
 * Turns the request's query string into a TagSearchQueryParameters, filling Query from q and Type
 * from type; other keys are ignored, and missing ones leave those fields as the new object has
 * them.
 */
namespace ElleLix.Historian.OData
{
    using System.Linq;
    using System.Net.Http;
    using System.Web;
    using ElleLix.Historian.Models;

    public static partial class QueryHelper
    {
        /// <summary>
        /// Reads a search query from the query string: q and Type, keys in any case.
        /// </summary>
        public static TagSearchQueryParameters BuildSearchQuery(HttpRequestMessage request)
        {
            var queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);
            var query = new TagSearchQueryParameters();
            // ParseQueryString files a bare value without '=', such as ?abc, under a null key, so
            // such entries are skipped before ToUpperInvariant is called on the key.
            foreach (string key in queryParams.AllKeys.Where(k => k != null))
            {
                switch (key.ToUpperInvariant())
                {
                    case "Q":
                        query.Query = queryParams[key];
                        break;
                    case "TYPE":
                        query.Type = queryParams[key];
                        break;
                }
            }

            return query;
        }
    }
}
