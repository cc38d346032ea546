/*
 * Builds OData collection responses with a next-page link. CreateResourceSet first calls GetToken,
 * which picks a continuation token according to the element type and stores the number of items in
 * this page in count. If the token is non-empty and not "0", the incoming query is rebuilt without
 * skip parameters, and the token is encrypted into $skiptoken. AdjustNextFeedLink then resolves
 * the page size, drops the link when the page is not full, and adjusts $select and $top. Because
 * count is instance state written by GetToken and read by the later steps, GetToken must run
 * first.
 */
using ElleLix.Historian.ODataV2.V2.Entities;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http.Formatting;
using System.Text;
using System.Web;

namespace ElleLix.Historian.ODataV2.Serializer
{
    internal class ProcessODataFeedSerializer : ODataResourceSetSerializer
    {
        /// <summary>
        /// The page size used when neither time-based pagination nor an entity-specific size
        /// applies.
        /// </summary>
        private static readonly int PageSize = 5000;
        /// <summary>
        /// Holds the item count of the collection being written; it is set in GetToken and read by
        /// the paging helpers.
        /// </summary>
        private int count;


        public ProcessODataFeedSerializer(ODataSerializerProvider serializerProvider) : base(serializerProvider)
        {
        }

        public override ODataResourceSet CreateResourceSet(IEnumerable feedInstance, IEdmCollectionTypeReference feedType, ODataSerializerContext writeContext)
        {
            ODataResourceSet feed = base.CreateResourceSet(feedInstance, feedType, writeContext);
            FormDataCollection queryParameters = new FormDataCollection(writeContext.Request.RequestUri);
            // Must come before AdjustNextFeedLink because this call is what sets count.
            string token = this.GetToken(feedInstance, feedType, writeContext, feed);

            if (writeContext.Request.Properties.ContainsKey("MS_QueryNameValuePairs"))
            {
                // When no "$inlinecount" pair exists, FirstOrDefault yields a default pair whose
                // Value is null, so the comparison below is false.
                KeyValuePair<string, string> result = (writeContext.Request.Properties["MS_QueryNameValuePairs"] as IEnumerable<KeyValuePair<string, string>>).Where(t => t.Key == "$inlinecount").FirstOrDefault();
                if (result.Value == "allpages")
                {
                    // The count reported is the number of items in feedInstance, meaning this page
                    // only.
                    feed.Count = (feedInstance as IEnumerable<object>).Count();
                }
            }

            StringBuilder uri = new StringBuilder();

            // An empty token means the entity type has no continuation, and "0" is likewise
            // treated as no next page.
            if (!string.IsNullOrEmpty(token) && token != "0")
            {
                foreach (KeyValuePair<string, string> item in queryParameters)
                {
                    var key = item.Key;
                    var value = item.Value.ToString();

                    // A leading '$' stays literal while the rest is escaped, so "$filter" stays
                    // "$filter" and a key "a b" becomes "a%20b".
                    if (key.Length > 0 && key[0] == '$') key = "$" + Uri.EscapeDataString(key.Substring(1));
                    else key = Uri.EscapeDataString(key);
                    value = Uri.EscapeDataString(value);

                    // Existing $skip and $skiptoken are dropped so the new token alone positions
                    // the next page. For example, "$top=10&$skip=5" keeps only "$top=10&".
                    if (key.Substring(1) != "skiptoken" && key.Substring(1) != "skip")
                    {
                        uri.Append(key);
                        uri.Append('=');
                        uri.Append(value);
                        uri.Append('&');
                    }
                }

                if (token != string.Empty)
                {
                    // The token is encrypted before it goes into the link;
                    // GetSkipTokenForOnPremise decrypts the same parameter when the link is
                    // followed.
                    uri.AppendFormat("$skiptoken={0}", ElleLix.Historian.OData.ODataEncryptDecryptHelper.Encrypt(token));
                }
                // Strips a trailing '&' so the query never ends with a dangling separator.
                if (uri.ToString().EndsWith("&"))
                {
                    uri = uri.Remove(uri.Length - 1, 1);
                }
                UriBuilder builder = new UriBuilder(writeContext.Request.RequestUri);
                builder.Query = uri.ToString();
                // AdjustNextFeedLink returns null when there is no further page, and the response
                // then carries no next link.
                feed.NextPageLink = ODataControllerBase.ReplaceODataHost(writeContext.Request, this.AdjustNextFeedLink(builder, writeContext));
            }

            return feed;
        }

        /// <summary>
        /// Resolves the page size and returns null when the current page is not full. Otherwise it
        /// returns the link with $select and $top rewritten.
        /// </summary>
        private Uri AdjustNextFeedLink(UriBuilder uriBuilder, ODataSerializerContext writeContext)
        {
            int pageSize = PageSize;
            bool enableTimeBasedPagination = false;
            if (writeContext.Request.Properties.ContainsKey("EnableTimeBasedPagination"))
            {
                enableTimeBasedPagination = Convert.ToBoolean(writeContext.Request.Properties["EnableTimeBasedPagination"]);
            }

            if (enableTimeBasedPagination)
            {
                // With time-based pagination the page size equals the items returned, so any
                // non-empty page gets a next link.
                pageSize = this.count;
            }
            else
            {
                // TagSuggest's navigations (Search, Tags) page as TagSuggest itself.
                string serializeType = writeContext.Path.Segments.FirstOrDefault().Identifier == "TagSuggest" ? "TagSuggest" : writeContext.Path.Segments.LastOrDefault().Identifier;
                // For example, a request whose last segment is "Tags" uses 500, so a page of 320
                // tags gets no link and a page of 500 does.
                if (serializeType == "TagSuggest" || serializeType == "TagSearch") { pageSize = 101; }
                else if (serializeType == "Tags" || serializeType == "TagExtendedProperties" || serializeType == "Contents") { pageSize = 500; }
                else if (serializeType == "Comments") { pageSize = BaseComment.PageSize; }
            }

            // A page with fewer items than the page size, or with none, is taken to be the last
            // page.
            if (count == 0 || count < pageSize) return null;

            this.SetSelectQueryParameter(uriBuilder, writeContext);
            return this.SetTopQueryParameter(uriBuilder, writeContext, pageSize);
        }

        private void SetSelectQueryParameter(UriBuilder uriBuilder, ODataSerializerContext writeContext)
        {
            if (writeContext.Request.Properties.ContainsKey("select"))
            {
                // ParseQueryString decodes the existing query, and the "select" request property
                // then replaces or adds $select.
                NameValueCollection queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryString.Set("$select", writeContext.Request.Properties["select"].ToString());
                // The collection escapes each value again, so reserved characters stay escaped.
                uriBuilder.Query = queryString.ToString();
            }
        }

        /// <summary>
        /// Reduces $top by the items already served. For example, $top=1200 with a page size of 500
        /// becomes $top=700 in the link. A remaining $top that fits within one page means no
        /// further page, so null is returned.
        /// </summary>
        private Uri SetTopQueryParameter(UriBuilder uriBuilder, ODataSerializerContext writeContext, int pageSize)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
            if (query.AllKeys.Contains("$top"))
            {
                // A $top that is not an integer makes int.Parse throw a FormatException here.
                int top = int.Parse(query["$top"]);
                if (top <= pageSize)
                {
                    return null;
                }

                if (top > pageSize && this.count < pageSize)
                {
                    return null;
                }

                query.Set("$top", (top - (pageSize)).ToString());
                uriBuilder.Query = query.ToString();
            }
            else if (writeContext.Request.Properties.ContainsKey("top"))
            {
                int top = Convert.ToInt32(writeContext.Request.Properties["top"]);
                if (top <= pageSize)
                {
                    return null;
                }

                if (top > pageSize && this.count < pageSize)
                {
                    return null;
                }

                query.Set("$top", (top - pageSize).ToString());
                uriBuilder.Query = query.ToString();
            }
            // With no $top limit of either kind, the link is returned with the query as built so
            // far.
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Enumerates all results and return the last element in the requested list
        /// </summary>
        private T GetLastItem<T>(IEnumerator enumerator) where T : class
        {
            // Walks the enumerator to its end and consumes it, so the enumerator can serve only
            // one such call.
            using (enumerator as IDisposable)
            {
                object item = null;
                T last = default(T);
                
                while (enumerator.MoveNext())
                {
                    item = enumerator.Current;
                }

                if (item != null)
                {
                    last = item is T ? (T)item : last;
                    string itemName = item.GetType().Name;
                    if ((itemName.Contains("SelectAllAndExpand") || itemName.Contains("SelectSome")))
                    {
                        // With $select or $expand applied, the items are wrapper objects, and
                        // their "Instance" property is read by reflection to reach the entity.
                        last = (T)item.GetType().GetProperty("Instance").GetValue(item);
                    }
                }
                
                return last;
            }
        }

        private string GetToken(IEnumerable feedInstance, IEdmCollectionTypeReference feedType, ODataSerializerContext writeContext, ODataResourceSet feed)
        {
            string token = string.Empty;
            IEnumerator enumerator = feedInstance.GetEnumerator();
            // The switch below matches on the element type's full name, so a renamed or moved
            // entity type falls to the default case.
            string name = feedType.ElementType().Definition.ToString();
            // Set before the switch because GetSkipTokenForOnPremise adds this count to its
            // offset.
            this.count = (feedInstance as IEnumerable<object>).Count();
            switch (name)
            {
                case "ElleLix.Historian.ODataV2.V2.Entities.Tag":
                    token = this.GetSkipTokenForTags(writeContext, token, enumerator);
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagGroup":
                    // Tag groups get a token only on-premise; otherwise the token stays empty and
                    // no next link is built.
                    if (!ODataControllerBase.IsOnPremise)
                    {
                        break;
                    }

                    token = this.GetSkipTokenForOnPremise(writeContext);
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagPropertyValue":
                    TagPropertyValue tagPropertyValue = this.GetLastItem<TagPropertyValue>(enumerator);
                    if (tagPropertyValue == null)
                    {
                        break;
                    }

                    // The last item's Value becomes the continuation token, so the next page
                    // starts from that value, not from a numeric offset.
                    token = tagPropertyValue.Value;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagProperty":
                    TagProperty lastProperty = this.GetLastItem<TagProperty>(enumerator);
                    if (lastProperty == null)
                    {
                        break;
                    }

                    token = lastProperty.Name;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.ProcessValue":
                    // For this type and the cases below that share its shape, the token comes only
                    // from the "SkipToken" request property. When that property is absent the
                    // token stays empty and no link is produced.
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagExtendedProperty":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagSearch":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.TagSuggest":
                    // The token stays empty here, so CreateResourceSet skips link building and the
                    // link remains null.
                    feed.NextPageLink = null;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.AnalogSummary":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.StateSummary":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.Comment":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.LocationEntity":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                case "ElleLix.Historian.ODataV2.V2.Entities.Content":
                    if (!writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        break;
                    }

                    token = writeContext.Request.Properties["SkipToken"] as string;
                    break;
                default:
                    token = string.Empty;
                    break;
            }
            return token;
        }

        /// <summary>
        /// Picks the token in this order: the "SkipToken" request property, then a numeric offset
        /// when on-premise, then the fully qualified name of the last tag returned.
        /// </summary>
        private string GetSkipTokenForTags(ODataSerializerContext writeContext, string token, IEnumerator enumerator)
        {
            if (writeContext.Request.Properties.ContainsKey("SkipToken"))
            {
                token = writeContext.Request.Properties["SkipToken"] as string;
            }
            else if (ODataControllerBase.IsOnPremise)
            {
                token = this.GetSkipTokenForOnPremise(writeContext);
            }
            else
            {
                Tag last = this.GetLastItem<Tag>(enumerator);
                if (last != null) token = last.FQN;
            }

            return token;
        }

        /// <summary>
        /// Builds a numeric offset: this page's count when $top is given (otherwise 500), plus
        /// $skip, plus the previous decrypted $skiptoken. For example, with no $top, $skip=100 and
        /// a previous token of 500, the result is 500+100+500=1100.
        /// </summary>
        private string GetSkipTokenForOnPremise(ODataSerializerContext writeContext)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(writeContext.Request.RequestUri.Query);
            int skip = 0;
            if (query.AllKeys.Contains("$top"))
            {
                skip += this.count;
            }
            else
            {
                skip += 500;
            }

            if (query.AllKeys.Contains("$skip"))
            {
                skip += int.Parse(query["$skip"]);
            }

            if (query.AllKeys.Contains("$skiptoken"))
            {
                // ParseQueryString turns '+' into a space, so the spaces are restored to '+'
                // before decryption. A token that does not decrypt to an integer makes int.Parse
                // throw.
                skip += int.Parse(ElleLix.Historian.OData.ODataEncryptDecryptHelper.Decrypt(query["$skiptoken"].Replace(" ", "+")));
            }

            return skip.ToString();
        }
    }
}
