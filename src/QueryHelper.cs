/*
 * Turns the parts of an OData request into query parameter objects for tag data, summaries,
 * comments, contents and news. The parts read are the $filter tree, $top, $skip, $skiptoken,
 * $orderby, raw query-string keys and an optional T-SQL statement under the SQL key. Most builders
 * walk the filter with an explicit stack: convert nodes are unwrapped, and/or nodes push both
 * children, and comparisons on known property names fill in tag names, time bounds or content
 * limits. The process-value path (BuildFilterFromSQL, ParseFilters, GetNegationNodes) pushes
 * negations down to the leaves and flattens the tree into numbered groups of and-joined clauses,
 * whose DateTime clauses then fill the query arguments. Errors leave as ArgumentException or
 * HttpResponseException, or, for comment, content and news queries, as failure response objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.ODataV2.Helpers;
using ElleLix.Historian.ODataV2.Properties;
using ElleLix.Historian.Repositories;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.UriParser;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using ContentType = ElleLix.Historian.Models.ContentType;

namespace ElleLix.Historian.ODataV2
{
    /// <summary>
    ///     This class contains helper methods to build query parameter for different endpoints
    /// </summary>
    public static class QueryHelper
    {
        /// <summary>
        /// FQN, STARTDATETIME and ENDDATETIME are compared against property names or keys already
        /// passed through ToUpperInvariant, so they must stay upper case. The mixed-case names
        /// below are only used with ignore-case comparisons, except eventTimeTag.
        /// </summary>
        const string fqnKeyWord = "FQN";
        const string startTimeKeyWord = "STARTDATETIME";
        const string endTimeKeyWord = "ENDDATETIME";
        const string dateTimeKeyWord = "DateTime";
        const string sharedModeKeyWord = "SharedMode";
        const string typeKeyWord = "Type";
        const string contentTypeKeyWord = "ContentType";
        const string urlKeyWord = "URL";
        const string nameKeyWord = "Name";
        const string keywordsKeyWord = "Keywords";
        /// <summary>
        /// Compared with == in ProcessOrderBy and in the dictionary overload of AddFilters, so only
        /// the exact spelling DateTime counts there, unlike the ignore-case checks that use
        /// dateTimeKeyWord.
        /// </summary>
        const string eventTimeTag = "DateTime";
        const string defaultRetrievalMode = "Cyclic";
        const string defaultVersion = "Latest";
        const string queryExpressionMessage = "Invalid query: Missing query expression";
        const string filterMissingMessage = "Valid Filter Clause is not provided";
        /// <summary>
        /// Ceiling for $top in the one-argument PreValidateTop, and the Top size of the tag request
        /// GetFqnList sends to the repository.
        /// </summary>
        const int topLimit = 5000;
        /// <summary>
        /// GetFqnList fails with 412 when more distinct names than this remain after merging
        /// repository matches with names from $filter.
        /// </summary>
        const int fqnListLimit = 100;
        /// <summary>
        /// A QUERYTIMEOUT of 0 is let through even though it lies below minQueryTimeout; any other
        /// value must fall between the two limits below, both included.
        /// </summary>
        const uint allowedQueryTimeout = 0;
        const uint minQueryTimeout = 5000;
        const uint maxQueryTimeout = 100000;
        /// <summary>
        /// Starting value of sqlTop in BuildFilterFromSQL, and the cap placed on ProcessValueCount
        /// when a SQL TOP reaches it; the full TOP then travels in the request URI as $top.
        /// </summary>
        const uint defaultProcessPvCount = 5000;
        /// <summary>
        /// Written into each content query before the query string is read; a value that
        /// bool.TryParse rejects leaves these defaults in place.
        /// </summary>
        const bool defaultValueOfIncludeLayout = false;
        const bool defaultValueOfUpdateLookUp = false;
        const bool defaultValueOfLookUpLastXLayouts = false;

        /// <summary>
        ///     Validates the $top parameter (if present.) We set the default to 5000 as $top clause cannot be more than 5000.
        /// </summary>
        /// <param name="opts"></param>
        /// <returns>Limit value</returns>
        public static int PreValidateTop(ODataQueryOptions opts)
        {
            try
            {
                // Takes the requested $top only when it is at most topLimit; a missing $top or one
                // above the limit both give topLimit. Example: $top=200 gives 200, $top=9000 gives
                // 5000, no $top gives 5000.
                var top = (opts?.Top != null && opts.Top.Value <= topLimit) ? opts.Top.Value : topLimit;
                // A $top of zero or below passes the first test, so it is caught here; the throw
                // lands in the catch just below, which turns every failure into ArgumentException
                // with argumentMessage.
                if (top <= 0)
                {
                    throw new NullReferenceException();
                }

                return top;
            }
            catch (Exception)
            {
                // Any exception from the try, including the one thrown on purpose above, leaves as
                // this ArgumentException, so callers deal with one exception type.
                throw new ArgumentException(argumentMessage);
            }
        }

        /// <summary>
        ///     Validates the $top parameter (if present.) We set the default to pageSize as $top clause cannot be more than
        ///     pageSize.
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="pageSize"></param>
        /// <returns>Limit value</returns>
        public static int PreValidateTop(ODataQueryOptions opts, int pageSize)
        {
            try
            {
                // Same rule as the overload above with pageSize as the ceiling: with pageSize 100,
                // $top=30 gives 30 and $top=250 gives 100. A pageSize of zero or below makes even
                // a request without $top fail the check that follows.
                var top = (opts?.Top != null && opts.Top.Value <= pageSize) ? opts.Top.Value : pageSize;

                if (top <= 0)
                {
                    throw new NullReferenceException();
                }

                return top;
            }
            catch (Exception)
            {
                throw new ArgumentException(argumentMessage);
            }
        }

        /// <summary>
        /// Shared by both PreValidateTop overloads; its text names Top whatever failed inside the
        /// try.
        /// </summary>
        const string argumentMessage = "Limit must have a non-negative value: Parameter 'Top'";
        /// <summary>
        ///     Validates the $skip parameter (if present.)
        /// </summary>
        /// <param name="opts"></param>
        /// <returns>Skip value</returns>
        public static int PreValidateSkip(ODataQueryOptions opts)
        {
            try
            {
                // A missing $skip counts as 0, so the method returns 0 rather than failing.
                var skip = opts?.Skip?.Value ?? 0;
                if (skip < 0)
                {
                    // Caught immediately below and rethrown as ArgumentException naming Skip.
                    throw new NullReferenceException();
                }

                return skip;
            }
            catch (Exception)
            {
                throw new ArgumentException("Limit must have a non-negative value: Parameter 'Skip'");
            }
        }
       
        /// <summary>
        ///     Parses $filter from ODATA Query and generates HistorianQueryParam.
        /// </summary>
        /// <param name="request">Context passed by the hosting pipeline</param>
        /// <param name="filter">$filter expression</param>
        /// <returns>Query object.</returns>
        public static HistorianQueryParameter BuildQuery(HttpRequestMessage request, FilterQueryOption filter)
        {
            // BestFit is assigned before the shared SetHistorianQueryParameters runs on the
            // request, so any retrieval mode that call assigns replaces it.
            var query = new HistorianQueryParameter {RetrievalMode = "BestFit"};
            ElleLix.Historian.OData.QueryHelper.SetHistorianQueryParameters(request, query);

            var fullyQualifiedTagNames = new List<string>();
            var stack = new Stack<SingleValueNode>();
            // Depth-first walk: pushing Right then Left makes Left pop first. And and Or are
            // handled alike, so every FQN equality anywhere in the tree is collected whatever
            // joins it. Nodes of other kinds, such as not or function calls, are popped and
            // dropped without effect.
            stack.Push(filter.FilterClause.Expression);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is ConvertNode)
                {
                    stack.Push(((ConvertNode)node).Source);
                    continue;
                }
                
                if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;

                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Or:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Equal:
                            // Only FQN eq 'x' adds a name; equality on any other property is
                            // passed over. The property name is upper-cased before comparing, so
                            // fqn and Fqn match as well.
                            var fqn = GetPropertyName(binaryNode.Left).ToUpperInvariant();
                            if (fqn == fqnKeyWord)
                            {
                                var fullyQualifiedTagName = GetNodeValue<string>(binaryNode.Right);
                                fullyQualifiedTagNames.Add(fullyQualifiedTagName);
                            }

                            break;
                        case BinaryOperatorKind.GreaterThanOrEqual:
                        case BinaryOperatorKind.GreaterThan:
                            // Both gt and ge feed the start bound, and lt and le feed the end
                            // bound, so the strictness of the comparison is not kept. How several
                            // bounds on the same side merge is decided by QueryTimeHelper.
                            if (GetPropertyName(binaryNode.Left)
                                .Equals("DATETIME", StringComparison.CurrentCultureIgnoreCase))
                            {
                                QueryTimeHelper.UpdateStartDateTime(query,
                                    GetNodeValue<DateTimeOffset>(binaryNode.Right));
                            }

                            break;
                        case BinaryOperatorKind.LessThanOrEqual:
                        case BinaryOperatorKind.LessThan:
                            if (GetPropertyName(binaryNode.Left)
                                .Equals("DATETIME", StringComparison.CurrentCultureIgnoreCase))
                            {
                                QueryTimeHelper.UpdateEndDateTime(query,
                                    GetNodeValue<DateTimeOffset>(binaryNode.Right));
                            }

                            break;
                    }
                }
            }

            // Sorting first and then Distinct gives an ordered list without repeats, since
            // Distinct keeps the first occurrence in order: FQN eq 'b' or FQN eq 'a' or FQN eq 'b'
            // yields a, b. The sequence is lazy and is evaluated when read.
            fullyQualifiedTagNames.Sort();
            query.FullyQualifiedTagNames = fullyQualifiedTagNames.Distinct();

            // Runs after the walk so that every bound seen in the filter is in place before the
            // final range is settled; the second argument is false here and true in the summary
            // path.
            QueryTimeHelper.UpdateQueryDateTime(query, false);

            return query;
        }

        /// <summary>
        ///     Parses $filter from ODATA Query and generates HistorianQueryParam.
        /// </summary>
        /// <param name="request">Context passed by the hosting pipeline</param>
        /// <param name="filter">$filter expression</param>
        /// <param name="opts">OData query parameters</param>
        /// <param name="predefinedInterval">Predefined summary time interval</param>
        /// <returns>Query object.</returns>
        public static SummaryQueryParameter BuildSummaryQuery(HttpRequestMessage request, FilterQueryOption filter,
            ODataQueryOptions opts, string predefinedInterval = null)
        {
            // Starts from the query-string settings (retrieval mode, version, resolution, slicing,
            // timeout and so on) before the filter adds names and times.
            var query = SetSummaryQueryParameters(request);

            var fullyQualifiedTagNames = new List<string>();
            var stack = new Stack<SingleValueNode>();
            stack.Push(filter.FilterClause.Expression);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is ConvertNode)
                {
                    stack.Push(((ConvertNode) node).Source);
                    continue;
                }

                if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;

                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Or:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Equal:
                            // Equality handles FQN and also StartDateTime and EndDateTime; unlike
                            // BuildQuery, which bound is set depends on the property name, not on
                            // the operator.
                            var fqnOrTime = GetPropertyName(binaryNode.Left).ToUpperInvariant();
                            switch (fqnOrTime)
                            {
                                case fqnKeyWord:
                                    var fullyQualifiedTagName = GetNodeValue<string>(binaryNode.Right);
                                    fullyQualifiedTagNames.Add(fullyQualifiedTagName);
                                    break;
                                case startTimeKeyWord:
                                    QueryTimeHelper.UpdateStartDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                                case endTimeKeyWord:
                                    QueryTimeHelper.UpdateEndDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                            }

                            break;
                        case BinaryOperatorKind.GreaterThanOrEqual:
                        case BinaryOperatorKind.GreaterThan:
                            // The operator direction does not matter in a summary query:
                            // StartDateTime le x still sets the start and EndDateTime gt x still
                            // sets the end. Other property names are passed over.
                            var lowerBoundProperty = GetPropertyName(binaryNode.Left).ToUpperInvariant();
                            switch (lowerBoundProperty)
                            {
                                case startTimeKeyWord:
                                    QueryTimeHelper.UpdateStartDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                                case endTimeKeyWord:
                                    QueryTimeHelper.UpdateEndDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                            }

                            break;
                        case BinaryOperatorKind.LessThanOrEqual:
                        case BinaryOperatorKind.LessThan:
                            var upperBoundProperty = GetPropertyName(binaryNode.Left).ToUpperInvariant();
                            switch (upperBoundProperty)
                            {
                                case startTimeKeyWord:
                                    QueryTimeHelper.UpdateStartDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                                case endTimeKeyWord:
                                    QueryTimeHelper.UpdateEndDateTime(query,
                                        GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    break;
                            }

                            break;
                    }
                }
            }

            fullyQualifiedTagNames.Sort();
            query.FullyQualifiedTagNames = fullyQualifiedTagNames.Distinct();

            // Without a predefined interval, QueryTimeHelper settles the times found in the filter
            // with its summary flag on; otherwise the interval name goes to the shared
            // UpdatePredefinedSummaryQuery. Both run after the filter walk.
            if (string.IsNullOrWhiteSpace(predefinedInterval))
            {
                QueryTimeHelper.UpdateQueryDateTime(query, true);
            }
            else
            {
                ElleLix.Historian.OData.QueryHelper.UpdatePredefinedSummaryQuery(query, predefinedInterval);
            }

            // RawSelect is the $select text as sent; with no select option an empty string is
            // passed. UpdateSummaryQuery receives it after the time range has been handled.
            var selectClause = opts.SelectExpand != null ? opts.SelectExpand.RawSelect : string.Empty;
            ElleLix.Historian.OData.QueryHelper.UpdateSummaryQuery(query, selectClause);
           
            return query;
        }

        /// <summary>
        ///     Build query to search information
        /// </summary>
        /// <param name="opts">OData query options</param>
        /// <param name="query">Query object to search information</param>
        public static void BuildTagFilterQuery(ODataQueryOptions opts, HistorianQueryParameter query)
        {
            // TagFilter holds the raw text of the TAGFILTER query key; it is parsed as a $filter
            // against the same OData context and turned into the query's where clause. Blank or
            // missing text leaves the query unchanged.
            if (!string.IsNullOrWhiteSpace(query.TagFilter))
            {
                // prepare tag filters
                var filter = new FilterQueryOption(query.TagFilter, opts.Context, ODataControllerBase.BuildQueryOptionParser(opts.Context, new Dictionary<string, string> {{"$filter", query.TagFilter}}));
                TagQueryBuilder.BuildWhereClause(filter, query);
            }
        }

        /// <summary>
        ///     Build query to search information
        /// </summary>
        /// <param name="opts">OData query options</param>
        /// <param name="query">Query object to search information</param>
        public static void BuildTagFilterQuery(ODataQueryOptions opts, SummaryQueryParameter query)
        {
            // Same steps as the overload above, for a summary query; GetFqnList later sends the
            // WhereClause this produces to the tag repository.
            if (!string.IsNullOrWhiteSpace(query.TagFilter))
            {
                // prepare tag filters
                var filter = new FilterQueryOption(query.TagFilter, opts.Context, ODataControllerBase.BuildQueryOptionParser(opts.Context, new Dictionary<string, string> {{"$filter", query.TagFilter}}));
                TagQueryBuilder.BuildWhereClause(filter, query);
            }
        }

        /// <summary>
        ///     Helper method to retrieve FQN list limiting 100.
        /// </summary>
        /// <param name="tagRepository">Repository to fetch tag information.</param>
        /// <param name="query">Search tag query.</param>
        public static void GetFqnList(SummaryQueryParameter query, ITagRepository tagRepository)
        {
            // Asks for at most topLimit tags matching the where clause built from TAGFILTER,
            // selecting only the FQN column.
            var tagQuery = new TagRepositoryRequest
            {
                WhereClause = query.WhereClause, // populated from $filter
                IncludeExtendedProperties = true,
                SelectClause = fqnKeyWord,
                Top = topLimit
            };

            // Repository matches come first and names given directly in $filter are added after
            // them; Distinct then drops repeats across both sources.
            var filteredTags = tagRepository.GetAllTags(tagQuery).Select(el => el.FQN).ToList();

            if (query.FullyQualifiedTagNames != null && query.FullyQualifiedTagNames.Any())
            {
                filteredTags.AddRange(query.FullyQualifiedTagNames);
            }

            var fqnList = filteredTags.Distinct().ToList();
            // The limit applies after merging: 60 matched tags plus 50 named ones, all different,
            // give 110 and fail with 412 Precondition Failed; 80 plus 30 with 10 shared give 100
            // and pass.
            if (fqnList.Count > fqnListLimit)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.PreconditionFailed)
                {
                    Content = new StringContent(string.Format("Query has more than supported '{0}' FQN list",
                        fqnListLimit))
                });
            }

            // Replaces the filter-only list, so later steps see the merged distinct list. Unlike
            // the list built by the filter walk, this one is not sorted.
            query.FullyQualifiedTagNames = fqnList;
        }

        /// <summary>
        ///     Set up summary query parameters.
        /// </summary>
        /// <param name="request">Http request</param>
        /// <returns>Summary query object</returns>
        public static SummaryQueryParameter SetSummaryQueryParameters(HttpRequestMessage request)
        {
            // Cyclic and Latest are defaults; the RETRIEVALMODE and VERSION keys below override
            // them.
            var query = new SummaryQueryParameter
            {
                RetrievalMode = defaultRetrievalMode,
                Version = defaultVersion
            };

            var queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

            foreach (string key in queryParams.AllKeys.Where(k => k != null))
            {
                // Keys are matched upper-cased, so retrievalMode and RETRIEVALMODE are the same
                // key. Entries without a name give a null key and were filtered out above; keys
                // not listed here are ignored.
                var uKey = key.ToUpperInvariant();
                switch (uKey)
                {
                    case "RETRIEVALMODE":
                        query.RetrievalMode = queryParams[key];
                        break;

                    case "RESOLUTION":
                        // Parsed with the current culture's number format; text that does not
                        // parse throws ArgumentException carrying the InvalidResolution resource
                        // text.
                        if (!double.TryParse(queryParams[key], out var resolution))
                            throw new ArgumentException(Resources.InvalidResolution);

                        query.Resolution = resolution;
                        break;

                    case "OPTION":
                        query.Option = ElleLix.Historian.OData.QueryHelper.GetQueryOption(queryParams[key]);
                        break;

                    case "VERSION":
                        query.Version = ElleLix.Historian.OData.QueryHelper.GetDataVersion(queryParams[key]);
                        break;

                    case "TIMEZONE":
                        query.TimeZone = queryParams[key];
                        break;

                    case "SLICEBY":
                        if (string.IsNullOrWhiteSpace(queryParams[key]))
                            continue;

                        // Comma-separated names are deduplicated and then sorted with the default
                        // string comparer: 'b,a,b' becomes a, b. Names are not trimmed, so 'a, b'
                        // keeps the leading space in ' b'. A blank value is skipped by the
                        // continue above and leaves SliceBy unset.
                        query.SliceBy =
                            queryParams[key].Split(',')
                                .Distinct()
                                .OrderBy(s => s);
                        break;

                    case "GROUPBY":
                        if (string.IsNullOrWhiteSpace(queryParams[key]))
                            continue;

                        // Same treatment as SLICEBY: blank values are skipped, the rest are split
                        // on commas, deduplicated and sorted.
                        query.GroupBy =
                            queryParams[key].Split(',')
                                .Distinct()
                                .OrderBy(s => s);
                        break;

                    case "DURATIONHOURS":
                        if (!int.TryParse(queryParams[key], out var durationHours))
                            throw new ArgumentException(Resources.InvalidDurationHours);

                        // Zero and negative numbers are refused as well as text that is not an
                        // integer: 24 passes, while 0, -3 and 1.5 all throw with the
                        // InvalidDurationHours text.
                        if (durationHours <= 0)
                            throw new ArgumentException(Resources.InvalidDurationHours);

                        query.DurationHours = durationHours;
                        break;

                    case "TAGFILTER":
                        // Stored raw; BuildTagFilterQuery parses it later as an OData filter.
                        query.TagFilter = queryParams[key].ToString();
                        break;

                    case "QUERYTIMEOUT":
                        if (!uint.TryParse(queryParams[key], out var queryTimeout))
                            throw new ArgumentException(Resources.InvalidQueryTimeout);

                        // Accepts 0 or a value from 5000 to 100000 inclusive: 0, 5000 and 100000
                        // pass, while 4999 and 100001 throw. A negative number fails uint.TryParse
                        // and throws from the check above.
                        if ((queryTimeout != allowedQueryTimeout) &&
                            (queryTimeout < minQueryTimeout || queryTimeout > maxQueryTimeout))
                            throw new ArgumentException(Resources.InvalidQueryTimeout);

                        query.QueryTimeout = queryTimeout;
                        break;
                }
            }

            return query;
        }

        /// <summary>
        ///     Build query to comment
        /// </summary>
        /// <param name="filter">Filter option</param>
        /// <returns>Query response</returns>
        public static CommentQueryResponse BuildCommentQuery(FilterQueryOption filter)
        {
            try
            {
                // Unlike the other builders, this walk rejects any node that is neither a convert
                // nor a binary node through the else branch at the end of the loop.
                var query = new CommentQueryParameter();

                var fullyQualifiedTagNames = new List<string>();
                var stack = new Stack<SingleValueNode>();
                stack.Push(filter.FilterClause.Expression);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    if (node is ConvertNode)
                    {
                        stack.Push(((ConvertNode) node).Source);
                        continue;
                    }

                    if (node is BinaryOperatorNode)
                    {
                        var binaryNode = node as BinaryOperatorNode;

                        switch (binaryNode.OperatorKind)
                        {
                            case BinaryOperatorKind.And:
                                stack.Push(binaryNode.Right);
                                stack.Push(binaryNode.Left);
                                break;
                            case BinaryOperatorKind.Or:
                                stack.Push(binaryNode.Right);
                                stack.Push(binaryNode.Left);
                                break;
                            case BinaryOperatorKind.Equal:
                                // GetCommentPropertyName also reads open properties, so names not
                                // declared in the model can still match. The keyword comparisons
                                // ignore case.
                                var property = GetCommentPropertyName(binaryNode.Left);
                                if (string.Equals(property, fqnKeyWord, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var fullyQualifiedTagName = GetNodeValue<string>(binaryNode.Right);
                                    fullyQualifiedTagNames.Add(fullyQualifiedTagName);
                                }
                                else if (string.Equals(property, dateTimeKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // DateTime eq x sets the start to x, or keeps an earlier
                                    // start, and the end to the current UTC time. That overwrites
                                    // any end found earlier in the walk, while an le bound met
                                    // later only replaces it when later than now.
                                    UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                    query.EndDateTime = DateTime.UtcNow;
                                }
                                else if (string.Equals(property, sharedModeKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    query.SharedMode = GetNodeValue<string>(binaryNode.Right);
                                }
                                else if (string.Equals(property, typeKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    query.Type = GetNodeValue<string>(binaryNode.Right);
                                }

                                break;
                            case BinaryOperatorKind.GreaterThanOrEqual:
                            case BinaryOperatorKind.GreaterThan:
                                // gt and ge both feed the start, and UpdateStartDateTime keeps the
                                // earliest seen: with t1 before t2, DateTime ge t2 or DateTime ge
                                // t1 leaves the start at t1.
                                if (string.Equals(GetCommentPropertyName(binaryNode.Left), dateTimeKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                }

                                break;

                            case BinaryOperatorKind.LessThanOrEqual:
                            case BinaryOperatorKind.LessThan:
                                // lt and le both feed the end; UpdateEndDateTime keeps the latest
                                // end seen.
                                if (string.Equals(GetCommentPropertyName(binaryNode.Left), dateTimeKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(binaryNode.Right));
                                }

                                break;
                        }
                    }
                    else
                    {
                        // Thrown inside the try, so the general catch at the end hands it to
                        // CommonExceptionHandler instead of it leaving this method directly.
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                        {
                            Content = new StringContent(queryExpressionMessage)
                        });
                    }
                }

                fullyQualifiedTagNames.Sort();
                // FQN is set only when names were found, so a filter without FQN terms leaves that
                // property at its default. Sorting first makes the distinct names come out in
                // order.
                if (fullyQualifiedTagNames.Count > 0)
                {
                    query.FQN = fullyQualifiedTagNames.Distinct();
                }

                // Runs after the walk: converts the bounds it finds to UTC and fills in a missing
                // one.
                UpdateCommentQueryDateTime(query);

                // Only QueryParameter is assigned on the success response taken from
                // CommentHelper.
                var response = CommentHelper.SuccessQueryResponse;
                response.QueryParameter = query;
                return response;
            }
            catch (InvalidOperationException exception)
            {
                // InvalidOperationException and InvalidCastException become a 400 failure response
                // rather than an exception. GetNodeValue raises InvalidCastException when a
                // literal's type differs from the one read, such as a number where a string is
                // expected.
                return CommentHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (InvalidCastException exception)
            {
                return CommentHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                // Every other exception, including the HttpResponseException thrown for
                // unsupported nodes, goes to CommonExceptionHandler, and whatever it returns is
                // thrown.
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Exception occured while building comment query");
            }
        }

        /// <summary>
        ///     Build query to content
        /// </summary>
        /// <param name="request">Http request</param>
        /// <param name="filter">Filter option</param>
        /// <param name="opts">OData query options</param>
        /// <returns>Content query response</returns>
        public static ContentQueryResponse BuildContentQuery(HttpRequestMessage request, FilterQueryOption filter,
            ODataQueryOptions opts)
        {
            try
            {
                var query = new ContentQueryParameter();
                var response = ContentHelper.SuccessQueryResponse;

                // Defaults come first; the loop below replaces them only when the value is a valid
                // boolean, which bool.TryParse accepts as true or false in any case, so
                // IncludeLayoutData=yes keeps false.
                query.IncludeLayoutData = defaultValueOfIncludeLayout;
                query.UpdateLookup = defaultValueOfUpdateLookUp;
                query.LookupLastAccessedContents = defaultValueOfLookUpLastXLayouts;

                var keywords = new List<string>();
                var urls = new List<string>();
                var names = new List<string>();
                var contentTypes = new List<int>();

                var queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

                foreach (string key in queryParams.AllKeys.Where(k => k != null))
                {
                    var uKey = key.ToUpperInvariant();
                    switch (uKey)
                    {
                        case "INCLUDELAYOUTDATA":
                            if (bool.TryParse(queryParams[key], out var includeLayoutData))
                                query.IncludeLayoutData = includeLayoutData;
                            break;
                        case "UPDATELOOKUP":
                            if (bool.TryParse(queryParams[key], out var updateLookUp))
                                query.UpdateLookup = updateLookUp;
                            break;
                        case "LOOKUPLASTACCESSEDCONTENTS":
                            if (bool.TryParse(queryParams[key], out var lookUpLastXLayouts))
                                query.LookupLastAccessedContents = lookUpLastXLayouts;
                            break;
                        // IsEmbedChart gets no default above, so without a valid value it keeps
                        // whatever a new ContentQueryParameter holds.
                        case "ISEMBEDCHART":
                            if (bool.TryParse(queryParams[key], out var isEmbedChart))
                                query.IsEmbedChart = isEmbedChart;
                            break;
                    }
                }

                // No $filter is allowed: the response then carries only the flags, with no type,
                // URL, name or keyword lists set.
                if (filter == null)
                {
                    response.QueryParameter = query;
                    return response;
                }

                var stack = new Stack<SingleValueNode>();
                stack.Push(filter.FilterClause.Expression);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    if (node is ConvertNode)
                    {
                        stack.Push(((ConvertNode) node).Source);
                        continue;
                    }

                    if (node is BinaryOperatorNode)
                    {
                        var binaryNode = node as BinaryOperatorNode;

                        // Only and, or and eq do anything here; ne, gt and other binary operators
                        // are passed over without error.
                        switch (binaryNode.OperatorKind)
                        {
                            case BinaryOperatorKind.And:
                                stack.Push(binaryNode.Right);
                                stack.Push(binaryNode.Left);
                                break;

                            case BinaryOperatorKind.Or:
                                stack.Push(binaryNode.Right);
                                stack.Push(binaryNode.Left);
                                break;

                            case BinaryOperatorKind.Equal:

                                var property = GetCommentPropertyName(binaryNode.Left);
                                if (string.Equals(property, contentTypeKeyWord, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // GetNodeValue<int> unboxes the literal, so a constant boxed
                                    // as another numeric type raises InvalidCastException, which
                                    // the catch below turns into a 400 response.
                                    var contentTypeNumber = GetNodeValue<int>(binaryNode.Right);
                                    // The number must name a defined value; Enum.TryParse also
                                    // accepts numbers outside the defined set, so IsDefined checks
                                    // the range.
                                    if (!Enum.TryParse(contentTypeNumber.ToString(), true, out ContentType contentType) || !Enum.IsDefined(typeof(ContentType), contentType))
                                    {
                                        // Returns at once and drops everything gathered so far; a
                                        // number outside the members of ContentType gives 400 with
                                        // the number in the message.
                                        return ContentHelper.GetFailureQueryResponse(
                                            $"Invalid ContentType '{contentTypeNumber}'", HttpStatusCode.BadRequest);
                                    }

                                    contentTypes.Add(contentTypeNumber);
                                }
                                else if (string.Equals(property, urlKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Blank values are refused rather than ignored: URL eq ''
                                    // returns 400 'Invalid URL'. The same rule holds for Name and
                                    // Keywords below.
                                    var url = GetNodeValue<string>(binaryNode.Right);
                                    if (string.IsNullOrWhiteSpace(url))
                                    {
                                        return ContentHelper.GetFailureQueryResponse("Invalid URL",
                                            HttpStatusCode.BadRequest);
                                    }

                                    urls.Add(url);
                                }
                                else if (string.Equals(property, nameKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var name = GetNodeValue<string>(binaryNode.Right);
                                    if (string.IsNullOrWhiteSpace(name))
                                    {
                                        return ContentHelper.GetFailureQueryResponse("Invalid Name",
                                            HttpStatusCode.BadRequest);
                                    }

                                    names.Add(name);
                                }
                                else if (string.Equals(property, keywordsKeyWord,
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var keyWord = GetNodeValue<string>(binaryNode.Right);

                                    if (string.IsNullOrWhiteSpace(keyWord))
                                    {
                                        return ContentHelper.GetFailureQueryResponse("Invalid Keyword",
                                            HttpStatusCode.BadRequest);
                                    }

                                    keywords.Add(keyWord);
                                }

                                break;
                        }
                    }
                    else if (node is AnyNode)
                    {
                        // Handles Keywords/any(k: k eq 'x'); an any() of another shape gives an
                        // empty string and adds nothing, without an error.
                        var keyWord = BuildKeyword(node as AnyNode);
                        if (!string.IsNullOrWhiteSpace(keyWord))
                        {
                            keywords.Add(keyWord);
                        }
                    }
                    else
                    {
                        // Nodes other than convert, binary or any, such as not or function calls,
                        // stop the query; this exception is caught by the general catch at the end
                        // of the method.
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                        {
                            Content = new StringContent(queryExpressionMessage)
                        });
                    }
                }

                // Each list is set only when it has entries, with Distinct dropping repeats; an
                // empty list leaves the matching property at its default.
                if (contentTypes.Count > 0)
                {
                    query.ContentType = contentTypes.Distinct();
                }

                if (urls.Count > 0)
                {
                    query.URL = urls.Distinct();
                }

                if (keywords.Count > 0)
                {
                    query.Keywords = keywords.Distinct();
                }

                if (names.Count > 0)
                {
                    query.Name = names.Distinct();
                }

                response.QueryParameter = query;
                return response;
            }
            catch (InvalidOperationException exception)
            {
                return ContentHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (InvalidCastException exception)
            {
                return ContentHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Exception occured while building content query");
            }
        }

        /// <summary>
        ///     Extracts the keyword compared within an any() expression on the Keywords collection
        /// </summary>
        /// <param name="node">Value of any node</param>
        /// <returns>Keyword, or empty string if none was found</returns>
        private static string BuildKeyword(AnyNode node)
        {
            var keyWord = string.Empty;
            // Every test must pass for a keyword to come out: the any() ranges over a collection
            // property, its body is a binary node with operator eq, the collection is named
            // Keywords in any case, and the right side is a literal. Any failed test gives the
            // empty string.
            if (!(node.Source is CollectionPropertyAccessNode))
            {
                return keyWord;
            }

            if (!(node.Body is BinaryOperatorNode))
            {
                return keyWord;
            }

            var binaryNode = node.Body as BinaryOperatorNode;
            if (binaryNode.OperatorKind == BinaryOperatorKind.Equal &&
                (node.Source as CollectionPropertyAccessNode).Property.Name.Equals(keywordsKeyWord,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                if (!(binaryNode.Right is ConstantNode))
                {
                    return keyWord;
                }

                // Only Right is read, so k eq 'x' yields x while 'x' eq k yields the empty string.
                // ToString also turns non-string literals into text.
                keyWord = (binaryNode.Right as ConstantNode).Value.ToString();
            }

            return keyWord;
        }

        /// <summary>
        /// Skip tokens here are JSON of CommentQueryParameter; blank or whitespace returns null
        /// rather than an empty parameter, and text that fails to deserialize goes to
        /// CommonExceptionHandler, whose result is thrown.
        /// </summary>
        public static CommentQueryParameter ParseCommentSkipToken(string skipToken)
        {
            if (string.IsNullOrWhiteSpace(skipToken))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<CommentQueryParameter>(skipToken);
            }
            catch (Exception ex)
            {
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Error deserializing the comment skip token object");
            }
        }

        /// <summary>
        /// Same pattern as ParseCommentSkipToken, for content query parameters.
        /// </summary>
        public static ContentQueryParameter ParseContentSkipToken(string skipToken)
        {
            if (string.IsNullOrWhiteSpace(skipToken))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<ContentQueryParameter>(skipToken);
            }
            catch (Exception ex)
            {
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Error deserializing the content skip token object");
            }
        }

        /// <summary>
        /// Same pattern as ParseCommentSkipToken, for news query parameters.
        /// </summary>
        public static NewsQueryParameter ParseNewsSkipToken(string skipToken)
        {
            if (string.IsNullOrWhiteSpace(skipToken))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<NewsQueryParameter>(skipToken);
            }
            catch (Exception ex)
            {
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Error deserializing the news skip token object");
            }
        }

        /// <summary>
        ///     Returns the value of a filter node.
        /// </summary>
        /// <typeparam name="T">type of the user value.</typeparam>
        /// <param name="node">filter node.</param>
        /// <returns>value of the filter node.</returns>
        public static T GetNodeValue<T>(SingleValueNode node)
        {
            // Reads a literal either directly or under one convert node; anything else, such as a
            // property access, returns default(T), which is null for strings and 0 for int. The
            // cast is an unboxing cast, so T must match the boxed type exactly unless T is object,
            // and a null literal read as a value type throws.
            var value = default(T);

            if (node is ConvertNode)
            {
                var convertNode = node as ConvertNode;
                if (convertNode.Source is ConstantNode)
                {
                    value = (T) (convertNode.Source as ConstantNode).Value;
                }
            }

            if (node is ConstantNode)
            {
                value = (T) (node as ConstantNode).Value;
            }

            return value;
        }

        public static bool GetFilterNodes(Stack<SingleValueNode> inputNodes, Stack<SingleValueNode> remainingNodes,
            BinaryOperatorNode binaryOperatorNode, Stack<SingleValueNode> nestedNodes)
        {
            // Called when GetNestedFilter meets an or inside an and-chain. Every node still
            // waiting in both stacks is joined into one and-chain, which is then distributed over
            // the or: with A waiting, X or Y becomes A and Y plus A and X pushed in that order, so
            // the X branch pops first. Both stacks are emptied, and one joined node is shared by
            // the two new trees. Nothing is pushed and false is returned when no node is waiting.
            var valueGenerated = false;
            SingleValueNode nested = null;

            if (inputNodes.Count > 0 || remainingNodes.Count > 0)
            {
                valueGenerated = true;
                nested = inputNodes.Count > 0 ? inputNodes.Pop() : remainingNodes.Pop();
                while (inputNodes.Count > 0)
                {
                    var node = inputNodes.Pop();
                    nested = PrepareBinaryOperatorNode(nested, node, BinaryOperatorKind.And);
                }

                while (remainingNodes.Count > 0)
                {
                    var node = remainingNodes.Pop();
                    nested = PrepareBinaryOperatorNode(nested, node, BinaryOperatorKind.And);
                }

                nestedNodes.Push(PrepareBinaryOperatorNode(nested, binaryOperatorNode.Right, BinaryOperatorKind.And));
                nestedNodes.Push(PrepareBinaryOperatorNode(nested, binaryOperatorNode.Left, BinaryOperatorKind.And));
            }

            return valueGenerated;
        }

        public static SingleValueNode PrepareBinaryOperatorNode(SingleValueNode leftBinaryNode,
            SingleValueNode rightBinaryNode, BinaryOperatorKind binaryOperatorKind = BinaryOperatorKind.And)
        {
            // Builds a new node from the two inputs without changing them; the same child can end
            // up in several built trees, as GetFilterNodes does.
            return new BinaryOperatorNode(binaryOperatorKind, leftBinaryNode, rightBinaryNode);
        }
       
        public static void BuildQueryForSQL(FilterQueryOption filter, HistorianQueryParameter query)
        {
            // Fills names and time bounds of a caller-supplied query from a filter, as BuildQuery
            // does, but without the SetHistorianQueryParameters step.
            PrepareFilters(filter, query);
        }

        #region Query by $filter

        /// <summary>
        ///     Parses Filter nodes and prepare query arguments.
        /// </summary>
        /// <param name="queryArgs">Query object.</param>
        /// <param name="nodes">Filter nodes.</param>
        /// <param name="logicalOperator">Logical operators such as and, or.</param>
        /// <param name="filters">Collection of filters.</param>
        /// <param name="recursionCount">Count of recursion iterations..</param>
        public static void ParseFilters(ref ProcessValueQueryArgs queryArgs, Stack<SingleValueNode> nodes,
            BinaryOperatorKind logicalOperator,
            out Dictionary<uint, List<ProcessFilterClause>> filters, ref int recursionCount)
        {
            // The result reads as groups joined by or, each group a list of clauses joined by and,
            // with keys 0, 1, 2 and so on. logicalOperator says how this level's own clauses join:
            // Or opens a new group per clause, And adds to group 0.
            var remainingNodes = new Stack<SingleValueNode>();
            var nestedGeneratedNodes = new Stack<SingleValueNode>();
            // Rises on entry and falls on exit, so the shared counter holds the current depth
            // across the calls between ParseFilters, GetNestedFilter and GetNegationNodes.
            recursionCount++;
            filters = new Dictionary<uint, List<ProcessFilterClause>>();

            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                if (node is ConvertNode)
                {
                    nodes.Push(((ConvertNode) node).Source);
                    continue;
                }

                if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;
                    switch (binaryNode.OperatorKind)
                    {
                        // An or splits into alternatives that a recursive call parses with Or, so
                        // each side becomes its own group or groups.
                        case BinaryOperatorKind.Or:
                            nestedGeneratedNodes.Push(binaryNode.Right);
                            nestedGeneratedNodes.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.And:
                            // For an and, GetNestedFilter first looks for an or inside the
                            // and-chain; if it found one, it has already distributed the chain
                            // over it into nestedGeneratedNodes as alternatives. Otherwise both
                            // sides go to remainingNodes to be parsed with And.
                            if (GetNestedFilter(binaryNode, nestedGeneratedNodes, ref recursionCount))
                            {
                                break;
                            }

                            remainingNodes.Push(binaryNode.Right);
                            remainingNodes.Push(binaryNode.Left);
                            break;
                        default:
                            // Any other binary operator is a leaf comparison such as DateTime ge
                            // x; ToHistorianOperator, called from AddFilters, throws for operators
                            // it does not map, such as add.
                            var property = GetPropertyName(binaryNode.Left);
                            AddFilters(logicalOperator, filters, binaryNode, property);
                            break;
                    }
                }

                // A not is rewritten by ExpandUnaryOperator into an equal tree with negated
                // comparisons, which goes back on the stack and is parsed again by this loop.
                if (node is UnaryOperatorNode)
                {
                    nodes.Push(ExpandUnaryOperator(node, ref recursionCount));
                }

                // The recursive calls and the merge run once for each popped node, inside the
                // loop, so work queued by one node is merged before the next node is taken; each
                // recursive call empties the stack it is given.
                Dictionary<uint, List<ProcessFilterClause>> andFilters = null;
                Dictionary<uint, List<ProcessFilterClause>> orFilters = null;

                if (remainingNodes.Count > 0)
                {
                    ParseFilters(ref queryArgs, remainingNodes, BinaryOperatorKind.And, out andFilters,
                        ref recursionCount);
                }

                if (nestedGeneratedNodes.Count > 0)
                {
                    ParseFilters(ref queryArgs, nestedGeneratedNodes, BinaryOperatorKind.Or, out orFilters,
                        ref recursionCount);
                }

                // Merges the nested and-results and or-results into this level's groups; see
                // CombineFilters for the cases.
                CombineFilters(logicalOperator, filters, andFilters, orFilters);
            }

            recursionCount--;
        }

        /// <summary>
        ///     Processes filters in order to negate them.
        /// </summary>
        /// <param name="notOperatorFlag">Flag to indicate negation.</param>
        /// <param name="logicalOperator">Logical operator such as and, or.</param>
        /// <param name="filterNodes">Filter nodes.</param>
        /// <param name="outputNodes">Nodes list.</param>
        public static void PrepareFilterNodes(bool notOperatorFlag, BinaryOperatorKind logicalOperator,
            Stack<SingleValueNode> filterNodes, Stack<SingleValueNode> outputNodes)
        {
            // Runs after each node in GetNegationNodes to fold results into filterNodes. Under
            // negation the joining operator flips between and and or by De Morgan's rule. Two
            // waiting filters become one node, or one filter is joined with the top of
            // outputNodes, or the top of outputNodes is moved over alone.
            var binaryOperatorKind = notOperatorFlag ? GetNegationBinaryOperatorKind(logicalOperator) : logicalOperator;
            if (filterNodes != null && filterNodes.Count == 2)
            {
                // The first Pop becomes the left operand: with a pushed before b, the new node is
                // b joined with a.
                filterNodes.Push(PrepareBinaryOperatorNode(filterNodes.Pop(), filterNodes.Pop(), binaryOperatorKind));
            }
            else if (filterNodes != null && outputNodes != null && filterNodes.Count > 0 && outputNodes.Count > 0)
            {
                filterNodes.Push(PrepareBinaryOperatorNode(filterNodes.Pop(), outputNodes.Pop(), binaryOperatorKind));
            }
            else if (outputNodes != null && outputNodes.Count > 0)
            {
                filterNodes.Push(outputNodes.Pop());
            }
        }

        #endregion

        #region Query by $filter and SQL

        /// <summary>
        ///     Builds HistorianQueryParameter from ODataQueryOptions including $select and SQL Select columns with support for Top
        ///     and Skip clause
        ///     This is done by mainly parsing ODataQueryOptions and traversing through columns found in SQL Select clause
        /// </summary>
        /// <param name="request">Value of request</param>
        /// <param name="queryOptions">Value of ODataQueryOptions</param>
        /// <param name="effectiveFilterOptions">Out Filter Query Option object which is used for querying the tags</param>
        /// <returns>HistorianQueryParameter returned after processing $filter from ODataQueryOptions</returns>
        public static HistorianQueryParameter BuildFilterFromSQL(HttpRequestMessage request, ODataQueryOptions queryOptions, ref FilterQueryOption effectiveFilterOptions)
        {
            // isSqlQuery marks that a SQL key was present and isSqlTop that its statement had a
            // TOP; together they decide below whether the skip token carries a count and whether
            // $top is written into the request URI.
            var isSqlQuery = false;
            var isSqlTop = false;

            var recursionCount = 0;
            var queryParam = new HistorianQueryParameter {RetrievalMode = "BestFit"};
            var queryArgs = new ProcessValueQueryArgs
            {
                ProcessValueOrder = HistorianPVOrder.OrderAscending
            };

            var sqlTop = defaultProcessPvCount;

            var sqlFilter = string.Empty;
            var selectStatement = string.Empty;

            // Parse Query encoded SQL Statement
            var queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);
            // One response object with status 500 is reused for every error this method and its
            // helpers throw, with its Content replaced each time.
            var message = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            foreach (string key in queryParams.AllKeys.Where(k => k != null))
            {
                var uKey = key.ToUpperInvariant();

                // Only the SQL key is read here; the statement's WHERE becomes OData filter text
                // and its column list a $select string.
                if (uKey == "SQL")
                {
                    ParseSQLStatement(message, queryParams, key, ref isSqlTop, ref queryParam, out sqlFilter,
                        out selectStatement, out sqlTop);
                    // The count from the statement becomes the number of values to fetch; with a
                    // TOP it is also recorded as a top user option and a request property, and
                    // request.Properties.Add throws if a top entry is already there.
                    queryArgs.ProcessValueCount = sqlTop;
                    if (isSqlTop)
                    {
                        queryParam.UserQueryOptions.Add("top", sqlTop);
                        request.Properties.Add("top", sqlTop);
                    }
                    isSqlQuery = true;
                }
            }

            // The select text from SQL is parsed as $select and set as the request's select
            // clause, in place of the one $select gave.
            if (!string.IsNullOrEmpty(selectStatement))
            {
                var selectExpandQueryOption = new SelectExpandQueryOption(selectStatement, string.Empty, queryOptions.Context, ODataControllerBase.BuildQueryOptionParser(queryOptions.Context, new Dictionary<string, string> {{"$select", selectStatement}}));
                request.ODataProperties().SelectExpandClause = selectExpandQueryOption.SelectExpandClause;
            }

            // A WHERE from SQL takes precedence over $filter; $filter is used only when there was
            // no SQL or the statement had no WHERE.
            var filterOptions = queryOptions.Filter;
            if (!string.IsNullOrEmpty(sqlFilter))
            {
                filterOptions = new FilterQueryOption(sqlFilter, queryOptions.Context, ODataControllerBase.BuildQueryOptionParser(queryOptions.Context, new Dictionary<string, string> {{"$filter", sqlFilter}}));
            }

            if (filterOptions != null)
            {
                recursionCount = 0;
                // ParseFilters walks the whole tree, so an unsupported operator anywhere throws
                // from ToHistorianOperator, yet only clauses on DateTime reach queryArgs.
                if (!BuildQueryArgs(filterOptions.FilterClause.Expression, ref queryArgs, ref recursionCount))
                {
                    message.Content = new StringContent(filterMissingMessage);
                    throw new HttpResponseException(message);
                }
                // The filter actually used, from SQL or from $filter, is handed back through the
                // ref parameter.
                effectiveFilterOptions = filterOptions;
            }
            else
            {
                // Without WHERE and $filter no tag is named.
                message.Content = new StringContent(filterMissingMessage);
                throw new HttpResponseException(message);
            }

            // Order matters: $skip is applied, then the skip token is read; for SQL its third part
            // replaces the count, and $top is consulted only when there was no SQL.
            ProcessSkip(message, queryArgs, queryOptions);
            CheckSkipToken(message, queryArgs, queryOptions, ref isSqlQuery, out var isSkipToken,
                out var eventContinuationTime, out var eventContinuationId, out var sqlSkipToken);
            if (isSkipToken && isSqlQuery)
            {
                // A SQL continuation carries the remaining count: token t|g|1200 sets both sqlTop
                // and ProcessValueCount to 1200.
                sqlTop = queryArgs.ProcessValueCount = sqlSkipToken;
            }

            if (!isSqlQuery)
            {
                // Without SQL, $top sets the count directly; $top=0 gives 0 and a negative value
                // throws.
                ProcessTop(message, queryArgs, queryOptions);
            }

            // When a SQL TOP reaches defaultProcessPvCount, the full TOP goes into the request URI
            // as $top and the fetch count is capped. Example: TOP 8000 puts $top=8000 in the URI
            // and sets ProcessValueCount to 5000, while TOP 300 leaves both as they are.
            if (isSqlTop && (queryArgs.ProcessValueCount >= defaultProcessPvCount))
            {
                // Appending &$top= makes sure the key exists; Set then replaces every $top value
                // with the single SQL count, so a $top=50 already present also becomes that count.
                // The rebuilt query is unescaped before being put back.
                var uriBuilder = new UriBuilder(request.RequestUri)
                {
                    Query = request.RequestUri.Query + "&$top="
                };
                var parsedQuery = HttpUtility.ParseQueryString(uriBuilder.Query);
                parsedQuery.Set("$top", sqlTop.ToString());
                uriBuilder.Query = Uri.UnescapeDataString(parsedQuery.ToString());
                request.RequestUri = uriBuilder.Uri;
                queryArgs.ProcessValueCount = defaultProcessPvCount;
            }

            // Order by only picks ascending or descending; Top on the returned parameter mirrors
            // the final count, cast from uint to int.
            ProcessOrderBy(queryArgs, queryOptions);
            queryParam.Top = (int) queryArgs.ProcessValueCount;
            return queryParam;
        }

        #endregion

        /// <summary>
        ///     Processes filter to capture information
        /// </summary>
        /// <param name="request">HttpRequestMessage to retrieve values</param>
        /// <param name="filter">FilterQueryOption to capture information</param>
        /// <returns>NewsQueryResponse object</returns>
        public static NewsQueryResponse BuildNewsQuery(HttpRequestMessage request, FilterQueryOption filter,
            ODataQueryOptions opts)
        {
            try
            {
                // Outcomes leave as failure responses from NewsHelper rather than exceptions,
                // except for errors that reach the general catch.
                var query = new NewsQueryParameter();
                var response = NewsHelper.SuccessQueryResponse;

                var queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);
                var startTimeFlag = false;
                var endTimeFlag = false;

                // An entry with no name, such as a bare value without '=', makes the whole query
                // fail with 400 before any key is read.
                if (queryParams.AllKeys.Where(key => string.IsNullOrEmpty(key)).Any())
                {
                    return NewsHelper.GetFailureQueryResponse(
                        "Invalid query parameter(s). Either query parameter is missing or empty",
                        HttpStatusCode.BadRequest);
                }

                // Keys are compared upper-cased and unknown ones are ignored; times go through
                // DateTimeOffset.TryParse with the current culture, and text that fails returns
                // 400 with that text in the message.
                foreach (string key in queryParams.AllKeys)
                {
                    var uKey = key.ToUpperInvariant();
                    switch (uKey)
                    {
                        case "STARTDATETIME":
                            startTimeFlag = true;
                            if (DateTimeOffset.TryParse(queryParams[key], out var outputStartDateTime))
                                query.StartDateTime = outputStartDateTime;
                            else
                                return NewsHelper.GetFailureQueryResponse(
                                    "Invalid Start date time '" + queryParams[key] + "'", HttpStatusCode.BadRequest);

                            break;

                        case "ENDDATETIME":
                            endTimeFlag = true;
                            if (DateTimeOffset.TryParse(queryParams[key], out var outputEndDateTime))
                                query.EndDateTime = outputEndDateTime;
                            else
                                return NewsHelper.GetFailureQueryResponse(
                                    "Invalid End date time '" + queryParams[key] + "'", HttpStatusCode.BadRequest);

                            break;

                        // A blank LOCATION is ignored and leaves Location unset.
                        case "LOCATION":
                            if(!string.IsNullOrWhiteSpace(queryParams[key])) 
                                query.Location = queryParams[key];
                            break;
                    }
                }

                // With no end, the end is now in UTC; with no start, the start is three days
                // before the end, whether that end was given or defaulted. Example: only an end E
                // gives a range from E minus three days to E.
                if (!endTimeFlag)
                {
                    query.EndDateTime = DateTimeOffset.UtcNow;
                }

                if (!startTimeFlag)
                {
                    query.StartDateTime = query.EndDateTime.AddDays(-3);
                }

                // The instants are compared, so values with different offsets compare rightly.
                if (query.StartDateTime > query.EndDateTime)
                {
                    // Equal start and end pass; only a start strictly after the end is refused.
                    return NewsHelper.GetFailureQueryResponse("StartDateTime is greater than EndDateTime",
                        HttpStatusCode.BadRequest);
                }

                response.QueryParameter = query;
                return response;
            }
            catch (InvalidOperationException exception)
            {
                return NewsHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (InvalidCastException exception)
            {
                return NewsHelper.GetFailureQueryResponse(exception.Message, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                throw ElleLix.Historian.OData.Helpers.CommonUtil.CommonExceptionHandler(ex, "Exception occured while building news query");
            }
        }

        #region private member functions

        /// <summary>
        ///     Build query from filter and retrieve process value count to be processed.
        /// </summary>
        /// <param name="filterNode">Value of filter node</param>
        /// <param name="queryArgs">Value of process value query parameter augmented with eventContinuation fields fetched from skipToken</param>
        /// <param name="recursionCount">Value of number of recursions consumed</param>
        /// <returns>
        ///     ProcessValueQueryParameter value after parsing and processing filter encoded as well as sql query encoded
        ///     OpcUa nodes
        /// </returns>
        internal static bool BuildQueryArgs(SingleValueNode filterNode, ref ProcessValueQueryArgs queryArgs,
            ref int recursionCount)
        {
            // Starts ParseFilters at the root with Or, so a single comparison at the top opens
            // group 0; the dictionary overload of AddFilters then reads the DateTime clauses, and
            // its result is returned.
            var nodes = new Stack<SingleValueNode>();
            nodes.Push(filterNode);
            ParseFilters(ref queryArgs, nodes, BinaryOperatorKind.Or, out var filters, ref recursionCount);

            return AddFilters(filters, ref queryArgs);
        }

        internal static SingleValueNode ExpandUnaryOperator(SingleValueNode node, ref int recursionCount)
        {
            // Runs GetNegationNodes on a not subtree, starting without negation, and returns the
            // one rebuilt node left on the result stack; not (DateTime lt x) comes back as
            // DateTime ge x.
            var nodes = new Stack<SingleValueNode>();
            nodes.Push(node);
            GetNegationNodes(nodes, false, BinaryOperatorKind.Or, out var filterNodes, ref recursionCount);

            // Stack.Pop throws InvalidOperationException if no node was produced.
            return filterNodes.Pop();
        }

        /// <summary>
        ///     Parse Filter Nodes and prepare arguments for query.
        /// </summary>
        /// <param name="nodes">List of nodes.</param>
        /// <param name="notOperator">Flag to indicate negation.</param>
        /// <param name="logicalOperator">Logical operator type.</param>
        /// <param name="filters">Collection of filters.</param>
        /// <param name="recursionCount">Count of recursion iterations.</param>
        internal static void GetNegationNodes(Stack<SingleValueNode> nodes, bool notOperator,
            BinaryOperatorKind logicalOperator, out Stack<SingleValueNode> filters, ref int recursionCount)
        {
            // Pushes pending nots down to the leaves. Each leaf is copied with its operator
            // negated while the flag is set; and/or children are processed recursively and joined
            // by PrepareFilterNodes, which flips the joiner under negation. Example: not (DateTime
            // ge a and DateTime le b) becomes DateTime gt b or DateTime lt a.
            var remainingNodes = new Stack<SingleValueNode>();
            var operatorKind = logicalOperator;
            recursionCount++;
            filters = new Stack<SingleValueNode>();

            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                if (node is ConvertNode)
                {
                    nodes.Push(((ConvertNode) node).Source);
                    continue;
                }

                if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;
                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                        case BinaryOperatorKind.Or:
                            remainingNodes.Push(binaryNode.Right);
                            remainingNodes.Push(binaryNode.Left);
                            operatorKind = binaryNode.OperatorKind;
                            break;
                        default:
                            // Leaf comparison: UpdateFilter copies it, negating the operator when
                            // notOperator is set.
                            filters.Push(UpdateFilter(binaryNode, notOperator));
                            break;
                    }
                }

                if (node is UnaryOperatorNode)
                {
                    // The flag flips before the kind is checked, so two nested nots cancel: not
                    // not (x eq 1) keeps eq.
                    notOperator = !notOperator;
                    var unaryNode = node as UnaryOperatorNode;
                    if (unaryNode.OperatorKind.CompareTo(UnaryOperatorKind.Not) == 0)
                    {
                        switch (unaryNode.Operand.Kind)
                        {
                            case QueryNodeKind.BinaryOperator:
                            case QueryNodeKind.UnaryOperator:
                                nodes.Push(unaryNode.Operand);
                                break;
                        }
                    }
                }

                // The recursion empties remainingNodes, so the children are combined once, right
                // after their parent is popped.
                Stack<SingleValueNode> negationNodes = null;
                if (remainingNodes.Count > 0)
                {
                    GetNegationNodes(remainingNodes, notOperator, operatorKind, out negationNodes, ref recursionCount);
                }

                PrepareFilterNodes(notOperator, logicalOperator, filters, negationNodes);
            }

            recursionCount--;
        }

        /// <summary>
        ///     Updates start date/time and end date/time of the comment query.
        /// </summary>
        /// <param name="queryParam">Value of comment query parameter</param>
        internal static void UpdateCommentQueryDateTime(CommentQueryParameter queryParam)
        {
            // Given bounds are converted to UTC; UtcDateTime keeps the instant and drops the
            // offset. A missing end becomes now, a missing start one hour before the end, and with
            // neither the range is the last hour. Example: only an end E gives a range from E
            // minus one hour to E. The order of the two bounds is not checked.
            if (queryParam == null)
            {
                return;
            }

            if (queryParam.StartDateTime.HasValue && queryParam.EndDateTime.HasValue)
            {
                queryParam.StartDateTime = queryParam.StartDateTime.Value.UtcDateTime;
                queryParam.EndDateTime = queryParam.EndDateTime.Value.UtcDateTime;
            }
            else if (queryParam.StartDateTime.HasValue)
            {
                queryParam.StartDateTime = queryParam.StartDateTime.Value.UtcDateTime;
                queryParam.EndDateTime = DateTimeOffset.UtcNow;
            }
            else if (queryParam.EndDateTime.HasValue)
            {
                queryParam.EndDateTime = queryParam.EndDateTime.Value.UtcDateTime;
                queryParam.StartDateTime = queryParam.EndDateTime.Value.AddHours(-1);
            }
            else // default if none is specified 
            {
                queryParam.EndDateTime = DateTimeOffset.UtcNow;
                queryParam.StartDateTime = queryParam.EndDateTime.Value.AddHours(-1);
            }
        }

        /// <summary>
        ///     Updates OData user query options which will be appended as the query parameter in the REST request
        ///     Adding top argument to the query parameter of REST request
        /// </summary>
        /// <param name="opts">Value of OData query parameter for top</param>
        /// <param name="query">Value of summary query parameter to be processed</param>
        internal static void SetUserQueryOptions(ODataQueryOptions opts, SummaryQueryParameter query)
        {
            //If there is query parameter top, apply the same as the query parameter of REST called for processedDataAPI
            if (opts.Top != null && !query.UserQueryOptions.ContainsKey("top"))
            {
                // An existing top entry is kept rather than replaced by $top.
                query.UserQueryOptions.Add("top", opts.Top.Value);
            }
        }

        /// <summary>
        ///     Updates OData user query options which will be appended as the query parameter in the REST request
        ///     Adding top argument to the query parameter of REST request
        /// </summary>
        /// <param name="opts">Value of OData query parameter for top</param>
        /// <param name="query">Value of HistorianQueryParameter to be processed</param>
        internal static void SetUserQueryOptions(ODataQueryOptions opts, HistorianQueryParameter query)
        {
            //If there is query parameter top, apply the same as the query parameter of REST called for processedDataAPI
            if (opts.Top != null && !query.UserQueryOptions.ContainsKey("top"))
            {
                // An existing top entry, such as the one BuildFilterFromSQL records from a SQL
                // TOP, is kept rather than replaced by $top.
                query.UserQueryOptions.Add("top", opts.Top.Value);
            }
        }

        /// <summary>
        ///     Parse SQL Statement encoded in the QueryParameter
        /// </summary>
        /// <param name="message">Value of HttpResponseMessage which is to be returned in case of erroneous behaviour</param>
        /// <param name="queryParams">Value of NameValueCollection for the SQL statement</param>
        /// <param name="key">Value of name of the column in SQL Select statement</param>
        /// <param name="isSqlTop">Determines whether erroneous behaviour</param>
        /// <param name="queryParam">Value of HistorianQueryParameter which gets updated</param>
        /// <param name="filterString">Value of resultant Filter string which was encoded in TSQL</param>
        /// <param name="selectString">Value of resultant Filter string which was encoded in SQL select statement</param>
        /// <param name="top">Value of resultant top count</param>
        /// <returns></returns>
        private static bool ParseSQLStatement(HttpResponseMessage message, NameValueCollection queryParams, string key,
            ref bool isSqlTop, ref HistorianQueryParameter queryParam, out string filterString,
            out string selectString, out uint top)
        {
            // TSql100Parser is the ScriptDom parser for the SQL Server 2008 grammar; true turns on
            // quoted identifiers, so double-quoted names are identifiers rather than strings. Any
            // syntax error stops with 'Invalid SQL Query.' before the statement is examined.
            var parser = new TSql100Parser(true);
            var reader = new System.IO.StringReader(queryParams[key]);
            IList<ParseError> parseErrors;
            var script = parser.Parse(reader, out parseErrors) as TSqlScript;
            if (parseErrors.Count > 0)
            {
                message.Content = new StringContent("Invalid SQL Query.");
                throw new HttpResponseException(message);
            }

            try
            {
                // Only the first statement of the first batch is read, and it must be a SELECT
                // whose query expression is a plain query specification; other shapes fail inside
                // the try and are reported by the catch as 'Invalid SQL Query.'.
                var expression = (script.Batches[0].Statements[0] as SelectStatement).QueryExpression;
                selectString = SQLParser.ProcessSQLColumns(expression);
                filterString = string.Empty;
                if ((expression as QuerySpecification).WhereClause != null)
                {
                    // The WHERE condition is a boolean expression: one comparison, or an and/or
                    // of them.
                    var binaryExpression = (expression as QuerySpecification).WhereClause.SearchCondition;

                    // queryParam goes by ref to the conversion, then the quality and data-version
                    // rule checks receive it, and TrimAndOperator is applied to the filter text
                    // last.
                    filterString = ElleLix.Historian.OData.QueryHelper.ProcessSQLBinaryExpressionV2(binaryExpression, ref queryParam);

                    ElleLix.Historian.OData.QueryHelper.CheckQualityRule(queryParam);

                    ElleLix.Historian.OData.QueryHelper.CheckDataVersionRule(queryParam);
                    filterString = ElleLix.Historian.OData.QueryHelper.TrimAndOperator(filterString);
                }

                // Runs whether or not there was a WHERE; the expression and isSqlTop, by ref, go
                // to ProcessSQLTop.
                top = ElleLix.Historian.OData.QueryHelper.ProcessSQLTop(expression, ref isSqlTop);
            }
            catch (Exception ex)
            {
                // The caller gets the message of a rule the statement breaks, else a plain
                // "Invalid SQL Query."; no stack trace.
                message.Content = new StringContent(ex is ArgumentException ? ex.Message : "Invalid SQL Query.");
                throw new HttpResponseException(message);
            }

            return true;
        }

        /// <summary>
        ///     Iterate through filter clause and build query parameter from filter clause.
        /// </summary>
        /// <param name="filter">Filter query option.</param>
        /// <param name="query">HistorianQueryParameter Object to set properties from filter clause.</param>
        private static void PrepareFilters(FilterQueryOption filter, HistorianQueryParameter query)
        {
            // Same walk as BuildQuery: and/or are flattened, FQN equalities collected, and
            // DateTime comparisons, matched with the current culture ignoring case, become start
            // or end bounds of the caller's query.
            var fullyQualifiedTagNames = new List<string>();
            var stack = new Stack<SingleValueNode>();
            stack.Push(filter.FilterClause.Expression);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is ConvertNode)
                {
                    stack.Push(((ConvertNode) node).Source);
                    continue;
                }

                if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;

                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Or:
                            stack.Push(binaryNode.Right);
                            stack.Push(binaryNode.Left);
                            break;
                        case BinaryOperatorKind.Equal:
                            var fqn = GetPropertyName(binaryNode.Left).ToUpperInvariant();
                            if (fqn == fqnKeyWord)
                            {
                                var fullyQualifiedTagName = GetNodeValue<string>(binaryNode.Right);
                                fullyQualifiedTagNames.Add(fullyQualifiedTagName);
                            }

                            break;
                        case BinaryOperatorKind.GreaterThanOrEqual:
                        case BinaryOperatorKind.GreaterThan:
                            if (GetPropertyName(binaryNode.Left)
                                .Equals("DATETIME", StringComparison.CurrentCultureIgnoreCase))
                            {
                                QueryTimeHelper.UpdateStartDateTime(query,
                                    GetNodeValue<DateTimeOffset>(binaryNode.Right));
                            }

                            break;
                        case BinaryOperatorKind.LessThanOrEqual:
                        case BinaryOperatorKind.LessThan:
                            if (GetPropertyName(binaryNode.Left)
                                .Equals("DATETIME", StringComparison.CurrentCultureIgnoreCase))
                            {
                                QueryTimeHelper.UpdateEndDateTime(query,
                                    GetNodeValue<DateTimeOffset>(binaryNode.Right));
                            }

                            break;
                    }
                }
            }

            fullyQualifiedTagNames.Sort();
            query.FullyQualifiedTagNames = fullyQualifiedTagNames.Distinct();

            QueryTimeHelper.UpdateQueryDateTime(query, false);
        }

        /// <summary>
        ///     Checks the skipToken from the query options and updates the skip values
        /// </summary>
        /// <param name="message">Value of HttpResponseMessage</param>
        /// <param name="queryArgs">Value of ProcessValueQueryParameter</param>
        /// <param name="queryOptions">Value of OData query optionss</param>
        /// <param name="isSqlQuery">Value determining whether it is SQL query or not</param>
        /// <param name="isSkipToken">Value determining that whether there is SkipToken value or not</param>
        /// <param name="eventContinuationTime">Value of startTime for retriving the results</param>
        /// <param name="eventContinuationId">Value of uniqueId, this can be used for skipping the points</param>
        /// <param name="sqlTop">Value of top count in SQL case</param>
        private static void CheckSkipToken(HttpResponseMessage message, ProcessValueQueryArgs queryArgs,
            ODataQueryOptions queryOptions, ref bool isSqlQuery, out bool isSkipToken,
            out DateTime eventContinuationTime, out Guid eventContinuationId, out uint sqlTop)
        {
            // With no token the outputs stay at these values: the query's start time, Guid.Empty
            // and a count of 0.
            isSkipToken = false;
            eventContinuationTime = queryArgs.StartDateTime;
            eventContinuationId = Guid.Empty;
            sqlTop = 0;
            if (queryOptions.RawValues.SkipToken != null && queryOptions.RawValues.SkipToken.Length > 0)
            {
                try
                {
                    // Token format is time|id, plus |count for SQL requests: for a SQL request
                    // t|g|1200 yields time t, Guid g and count 1200. Fewer than two parts, or any
                    // part that fails to parse, including a missing third part for SQL, ends in
                    // 'Valid skipToken Clause is not provided'; in the catch the exception text is
                    // appended.
                    var tokenParts = queryOptions.RawValues.SkipToken.Split('|');
                    if (tokenParts.Length >= 2)
                    {
                        eventContinuationTime = DateTime.Parse(tokenParts[0]);
                        eventContinuationId = Guid.Parse(tokenParts[1]);
                        // Only SQL requests read the third part; parts beyond those used are
                        // ignored. DateTime.Parse uses the current culture.
                        if (isSqlQuery)
                        {
                            sqlTop = Convert.ToUInt32(tokenParts[2]);
                        }

                        isSkipToken = true;
                    }
                }
                catch (Exception ex)
                {
                    message.Content = new StringContent("Valid skipToken Clause is not provided" + ex.Message);
                    throw new HttpResponseException(message);
                }

                if (!isSkipToken)
                {
                    message.Content = new StringContent("Valid skipToken Clause is not provided");
                    throw new HttpResponseException(message);
                }
            }
        }

        /// <summary>
        ///     Processes the skip type of the filter clause.
        /// </summary>
        /// <param name="message">Instance of HttpResponseMessage.</param>
        /// <param name="queryArgs">Process value query parameter.</param>
        /// <param name="queryOptions">Query options specified in the uri query.</param>
        private static void ProcessSkip(HttpResponseMessage message, ProcessValueQueryArgs queryArgs,
            ODataQueryOptions queryOptions)
        {
            // A $skip of 0 is stored as 0; the uint cast comes after the negative check, so a
            // negative value never reaches it.
            if (queryOptions.Skip != null)
            {
                if (queryOptions.Skip.Value < 0)
                {
                    message.Content = new StringContent("Limit must have a non-negative value: Parameter 'Skip'");
                    throw new HttpResponseException(message);
                }

                queryArgs.SkipCount = (uint) queryOptions.Skip.Value;
            }
        }

        /// <summary>
        ///     Processes 'top' type of the filter clause.
        /// </summary>
        /// <param name="message">Instance of HttpResponseMessage.</param>
        /// <param name="queryArgs">Process value query parameter.</param>
        /// <param name="queryOptions">Query options specified in the uri query.</param>
        private static void ProcessTop(HttpResponseMessage message, ProcessValueQueryArgs queryArgs,
            ODataQueryOptions queryOptions)
        {
            if (queryOptions.Top != null)
            {
                if (queryOptions.Top.Value < 0)
                {
                    message.Content = new StringContent("Limit must have a non-negative value: Parameter 'Top'");
                    throw new HttpResponseException(message);
                }

                // Same guard as ProcessSkip: the negative check comes before the cast to uint, and
                // $top=0 stores 0.
                queryArgs.ProcessValueCount = (uint) queryOptions.Top.Value;
            }
        }

        /// <summary>
        ///     Process order by clause if it exists
        /// </summary>
        /// <param name="queryArgs">Value of process value query parameter</param>
        /// <param name="queryOptions">Value of ODataQueryOptions</param>
        private static void ProcessOrderBy(ProcessValueQueryArgs queryArgs, ODataQueryOptions queryOptions)
        {
            if (queryOptions.OrderBy != null)
            {
                bool orderByTimeStamp = false;
                // Each order-by node must be a property node; the first one named DateTime ends
                // the scan, other property names are passed over, and any other node kind throws
                // ODataException.
                foreach (var node in queryOptions.OrderBy.OrderByNodes)
                {
                    var orderByPropertyNode = node as OrderByPropertyNode;
                    if (orderByPropertyNode != null)
                    {
                        if (orderByPropertyNode.Property.Name != eventTimeTag)
                        {
                            continue;
                        }

                        orderByTimeStamp = true;
                        break;
                    }

                    throw new Microsoft.OData.ODataException("Only ordering by fixed properties is supported");
                }

                // The direction is read from OrderByClause, the head of the $orderby list. Without
                // an order by on DateTime the order set by the caller stays, ascending from
                // BuildFilterFromSQL.
                if (orderByTimeStamp)
                {
                    if (queryOptions.OrderBy.OrderByClause.Direction == OrderByDirection.Ascending)
                    {
                        queryArgs.ProcessValueOrder = HistorianPVOrder.OrderAscending;
                    }
                    else if (queryOptions.OrderBy.OrderByClause.Direction == OrderByDirection.Descending)
                    {
                        queryArgs.ProcessValueOrder = HistorianPVOrder.OrderDescending;
                    }
                }
            }
        }

        /// <summary>
        ///     Retireves nested filter and updates the filter nodes with the new filter nodes
        /// </summary>
        /// <param name="inputNode">Input node.</param>
        /// <param name="filterNodes">Output filter nodes.</param>
        /// <param name="recursionCount">Recursion Count</param>
        /// <returns>true if we have nested filters</returns>
        private static bool GetNestedFilter(SingleValueNode inputNode, Stack<SingleValueNode> filterNodes,
            ref int recursionCount)
        {
            // Walks the and-chain under inputNode: and nodes are opened, nots are rewritten first,
            // and comparisons and other leaves wait in remainingNodes. An or hands the waiting and
            // queued members to GetFilterNodes for distribution into filterNodes; true tells
            // ParseFilters to take the alternatives from there.
            bool valueGenerated = false;
            var nodes = new Stack<SingleValueNode>();
            var remainingNodes = new Stack<SingleValueNode>();
            nodes.Push(inputNode);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                if (node is ConvertNode)
                {
                    nodes.Push(((ConvertNode) node).Source);
                    continue;
                }

                if (node is BinaryOperatorNode)
                {
                    var binaryOperatorNode = node as BinaryOperatorNode;
                    if (binaryOperatorNode.OperatorKind.CompareTo(BinaryOperatorKind.And) == 0)
                    {
                        nodes.Push(binaryOperatorNode.Right);
                        nodes.Push(binaryOperatorNode.Left);
                    }
                    else if (binaryOperatorNode.OperatorKind.CompareTo(BinaryOperatorKind.Or) == 0)
                    {
                        valueGenerated = GetFilterNodes(nodes, remainingNodes, binaryOperatorNode, filterNodes);
                    }
                    else
                    {
                        remainingNodes.Push(binaryOperatorNode);
                    }
                }
                else if (node is UnaryOperatorNode)
                {
                    nodes.Push(ExpandUnaryOperator(node, ref recursionCount));
                }
                else
                {
                    remainingNodes.Push(node);
                }
            }


            return valueGenerated;
        }

        /// <summary>
        ///     Update filter nodes based on negation flag.
        /// </summary>
        /// <param name="binaryNode">Value of binary Operator node</param>
        /// <param name="notOperator">Flag to indicate presence of negation.</param>
        /// <returns>Single value node.</returns>
        private static SingleValueNode UpdateFilter(BinaryOperatorNode binaryNode, bool notOperator)
        {
            // Copies a leaf comparison, negating its operator when inside a not: DateTime lt x
            // under not becomes DateTime ge x.
            var operatorKind = notOperator ? GetNegationBinaryOperatorKind(binaryNode.OperatorKind) : binaryNode.OperatorKind;
            return PrepareBinaryOperatorNode(binaryNode.Left, binaryNode.Right, operatorKind);
        }

        /// <summary>
        ///     Turns off the operator flag in the node for generating new filter expression
        /// </summary>
        ///
        /// <param name="logicalOperator">Value of logical operator.</param>
        private static BinaryOperatorKind GetNegationBinaryOperatorKind(BinaryOperatorKind logicalOperator)
        {
            var result = BinaryOperatorKind.Or;
            switch (logicalOperator)
            {
                // And and Or swap by De Morgan's rule, and eq and ne swap with each other.
                case BinaryOperatorKind.Or:
                    result = BinaryOperatorKind.And;
                    break;
                case BinaryOperatorKind.And:
                    result = BinaryOperatorKind.Or;
                    break;
                case BinaryOperatorKind.Equal:
                    result = BinaryOperatorKind.NotEqual;
                    break;
                case BinaryOperatorKind.NotEqual:
                    result = BinaryOperatorKind.Equal;
                    break;
                case BinaryOperatorKind.LessThanOrEqual:
                    result = BinaryOperatorKind.GreaterThan;
                    // Negations mapped per comparison: "<=" negates to ">", ">=" to "<", ">" to "<="
                    // and "<" to ">=". Any kind not listed falls back to Or, so negating an
                    // unsupported operator silently becomes Or.
                    break;
                case BinaryOperatorKind.GreaterThanOrEqual:
                    result = BinaryOperatorKind.LessThan;
                    break;
                case BinaryOperatorKind.GreaterThan:
                    result = BinaryOperatorKind.LessThanOrEqual;
                    break;
                case BinaryOperatorKind.LessThan:
                    result = BinaryOperatorKind.GreaterThanOrEqual;
                    break;
            }

            return result;
        }

        /// <summary>
        ///     Combine ProcessFilterClause based on logical operator condition.
        /// </summary>
        /// <param name="logicalOperator">Value of logical operator.</param>
        /// <param name="filters">Collection of filters.</param>
        /// <param name="filtersAnd">Collection of nested and filters.</param>
        /// <param name="filtersOr">Collection of nested or filters.</param>
        private static void CombineFilters(BinaryOperatorKind logicalOperator,
            Dictionary<uint, List<ProcessFilterClause>> filters,
            Dictionary<uint, List<ProcessFilterClause>> filtersAnd,
            Dictionary<uint, List<ProcessFilterClause>> filtersOr)
        {
            // Keys stay dense from 0, since every insert uses filters.Count as the key and the
            // loops index 0 to Count-1. Or-results together with and-results are mixed by
            // MixFilters; or-results alone are appended as new groups.
            if (filtersOr != null && filtersOr.Count > 0)
            {
                if (filtersAnd != null && filtersAnd.Count > 0)
                {
                    MixFilters(logicalOperator, filters, filtersAnd, filtersOr);
                }
                else
                {
                    foreach (var filterOr in filtersOr)
                    {
                        filters.Add((uint) filters.Count, filterOr.Value);
                    }
                }
            }
            else if (filtersAnd != null && filtersAnd.Count > 0)
            {
                // Under an And level with groups already present, the and-results are added to
                // every group: level group [a] with and-results {0:[b,c]} becomes [a,b,c].
                // Otherwise they are appended as new groups.
                if (filters.Count > 0 && logicalOperator == BinaryOperatorKind.And)
                {
                    for (uint i = 0; i < filtersAnd.Count; i++)
                    {
                        for (uint j = 0; j < filters.Count; j++)
                        {
                            foreach (var clause in filtersAnd[i])
                            {
                                filters[j].Add(clause);
                            }
                        }
                    }
                }
                else
                {
                    foreach (var filterAnd in filtersAnd)
                    {
                        filters.Add((uint) filters.Count, filterAnd.Value);
                    }
                }
            }
        }

        /// <summary>
        ///     Adding mixed filters to the filter node
        /// </summary>
        /// <param name="logicalOperator">Value of logical operator.</param>
        /// <param name="filters">Collection of filters.</param>
        /// <param name="andFilters">Collection of nested and filters.</param>
        /// <param name="filtersOr">Collection of nested or filters.</param>
        private static void MixFilters(BinaryOperatorKind logicalOperator,
            Dictionary<uint, List<ProcessFilterClause>> filters,
            Dictionary<uint, List<ProcessFilterClause>> andFilters,
            Dictionary<uint, List<ProcessFilterClause>> filtersOr)
        {
            // Under Or the groups from both sides are simply listed one after another; under And,
            // AddingMixedFilters forms every pairing.
            if (logicalOperator == BinaryOperatorKind.Or)
            {
                for (uint i = 0; i < andFilters.Count; i++)
                {
                    filters.Add((uint) filters.Count, andFilters[i]);
                }

                for (uint i = 0; i < filtersOr.Count; i++)
                {
                    filters.Add((uint) filters.Count, filtersOr[i]);
                }
            }
            else
            {
                AddingMixedFilters(filters, andFilters, filtersOr);
            }
        }

        /// <summary>
        ///     Adding mixed filters to the filter node
        /// </summary>
        /// <param name="filters">Value of collection of filters.</param>
        /// <param name="filtersAnd">Value of collection of nested and filters.</param>
        /// <param name="filtersOr">Value of collection of nested or filters.</param>
        private static void AddingMixedFilters(Dictionary<uint, List<ProcessFilterClause>> filters,
            Dictionary<uint, List<ProcessFilterClause>> filtersAnd,
            Dictionary<uint, List<ProcessFilterClause>> filtersOr)
        {
            // Cross product: each and-group is joined with each or-group into one new group,
            // or-clauses first, giving filtersAnd.Count times filtersOr.Count groups. Example: and
            // {0:[a]} with or {0:[x],1:[y]} adds [x,a] and [y,a].
            for (uint i = 0; i < filtersAnd.Count; i++)
            {
                for (uint j = 0; j < filtersOr.Count; j++)
                {
                    var mixedClause = new List<ProcessFilterClause>();
                    mixedClause.AddRange(filtersOr[j]);
                    foreach (var clause in filtersAnd[i])
                    {
                        mixedClause.Add(clause);
                    }

                    filters.Add((uint) filters.Count, mixedClause);
                }
            }
        }

        /// <summary>
        ///     Adding single filter to the filter collection.
        /// </summary>
        /// <param name="logicalOperator">Value of logical operator.</param>
        /// <param name="filters">Collection of filters.</param>
        /// <param name="binaryNode">Value of binary operator node.</param>
        /// <param name="property">Value of property to search against.</param>
        /// <returns>Name of the propertyName</returns>
        private static string AddFilters(BinaryOperatorKind logicalOperator,
            Dictionary<uint, List<ProcessFilterClause>> filters, BinaryOperatorNode binaryNode, string property)
        {
            // When the left side is not a property access, its constant value is tried as the
            // property name.
            if (string.IsNullOrEmpty(property))
            {
                property = GetNodeValue<string>(binaryNode.Left);
            }

            // A clause whose property can't be named either way is dropped without error, and the
            // name used is returned.
            if (!string.IsNullOrEmpty(property))
            {
                var comparison = new ProcessFilterClause();
                comparison.PropertyName = property;
                comparison.ComparisonType = ToHistorianOperator(binaryNode.OperatorKind);
                comparison.PropertyValue = GetNodeValue<object>(binaryNode.Right);
                var filter = new List<ProcessFilterClause>();
                filter.Add(comparison);
                // Under Or, or when no group exists yet, the clause opens a new group; under And
                // it joins group 0. Example: DateTime ge a and DateTime le b at an And level gives
                // one group [ge a, le b].
                if ((logicalOperator == BinaryOperatorKind.Or) || (filters.Count == 0))
                {
                    filters.Add((uint) filters.Count, filter);
                }
                else
                {
                    filters[0].Add(comparison);
                }
            }

            return property;
        }

        /// <summary>
        ///     Converts the OData binary operator type to historian comparison type.
        /// </summary>
        /// <param name="filterOperation">Value of filter operator type.</param>
        /// <returns>Historian comparison type.</returns>
        private static HistorianComparisionType ToHistorianOperator(BinaryOperatorKind filterOperation)
        {
            // Maps the six comparison operators one to one; any other kind, such as and, or or
            // has, throws a plain Exception naming it.
            var result = HistorianComparisionType.Equal;
            switch (filterOperation)
            {
                case BinaryOperatorKind.Equal:
                    result = HistorianComparisionType.Equal;
                    break;
                case BinaryOperatorKind.LessThanOrEqual:
                    result = HistorianComparisionType.LessThanOrEqual;
                    break;

                case BinaryOperatorKind.GreaterThanOrEqual:
                    result = HistorianComparisionType.GreaterThanOrEqual;
                    break;

                case BinaryOperatorKind.LessThan:
                    result = HistorianComparisionType.LessThan;
                    break;

                case BinaryOperatorKind.GreaterThan:
                    result = HistorianComparisionType.GreaterThan;
                    break;

                case BinaryOperatorKind.NotEqual:
                    result = HistorianComparisionType.NotEqual;
                    break;

                default:
                    throw new Exception(String.Format("{0} operator is not supported", filterOperation));
            }

            return result;
        }

        /// <summary>
        ///     Adds filters in the query argument to query for.
        /// </summary>
        /// <param name="filters">Dictionary of filters.</param>
        /// <param name="queryArgs">Query object.</param>
        /// <returns></returns>
        private static bool AddFilters(Dictionary<uint, List<ProcessFilterClause>> filters,
            ref ProcessValueQueryArgs queryArgs)
        {
            // Every clause named exactly DateTime, in every group, goes to ExtractEventArgs with
            // its comparison and value, all into the same queryArgs; clauses on other properties
            // such as FQN are not used here. The method always returns true.
            for (uint i = 0; i < filters.Count; i++)
            {
                foreach (var clause in filters[i])
                {
                    var propertyName = clause.PropertyName;
                    if (propertyName == eventTimeTag)
                    {
                        ElleLix.Historian.OData.QueryHelper.ExtractEventArgs(ref queryArgs, clause.ComparisonType,
                            clause.PropertyValue);
                    }
                }
            }

            return true;
        }

        /// <summary>
        ///     Updates end date time based on the given date time offset
        /// </summary>
        /// <param name="query">Value of comment query collection</param>
        /// <param name="dateTimeOffset">Value of date time in date time offset format</param>
        private static void UpdateEndDateTime(CommentQueryParameter query, DateTimeOffset dateTimeOffset)
        {
            // Keeps the latest end seen: the first value sets it, and a later one replaces it only
            // when later. DateTime is the clock reading without the offset, so values with
            // different offsets are compared by clock time.
            if (query.EndDateTime == null)
            {
                query.EndDateTime = dateTimeOffset;
            }

            if (query.EndDateTime.Value.DateTime < dateTimeOffset.DateTime)
            {
                query.EndDateTime = dateTimeOffset;
            }
        }

        private static void UpdateStartDateTime(CommentQueryParameter query, DateTimeOffset dateTimeOffset)
        {
            // Mirror of UpdateEndDateTime: keeps the earliest start seen, again comparing clock
            // readings without offsets.
            if (query.StartDateTime == null)
            {
                query.StartDateTime = dateTimeOffset;
            }

            if (dateTimeOffset.DateTime < query.StartDateTime.Value.DateTime)
            {
                query.StartDateTime = dateTimeOffset;
            }
        }

        /// <summary>
        ///     Returns prpoerty name from the node
        /// </summary>
        /// <param name="node">Value of single value node</param>
        /// <returns>Property name</returns>
        private static string GetPropertyName(SingleValueNode node)
        {
            // Returns the declared property name, looking through one convert; open properties and
            // other node kinds give null.
            if (node is ConvertNode)
            {
                var convertNode = node as ConvertNode;
                if (convertNode.Source is SingleValuePropertyAccessNode)
                {
                    return (convertNode.Source as SingleValuePropertyAccessNode).Property.Name;
                }
            }

            if (node is SingleValuePropertyAccessNode)
            {
                return (node as SingleValuePropertyAccessNode).Property.Name;
            }

            return null;
        }

        private static string GetCommentPropertyName(SingleValueNode node)
        {
            // Like GetPropertyName but also accepts open properties, whose name is held on the
            // node itself rather than in a declared Property; the comment and content builders use
            // it.
            if (node is ConvertNode)
            {
                var convertNode = node as ConvertNode;
                if (convertNode.Source is SingleValuePropertyAccessNode)
                {
                    return (convertNode.Source as SingleValuePropertyAccessNode).Property.Name;
                }

                if (convertNode.Source is SingleValueOpenPropertyAccessNode)
                {
                    return (convertNode.Source as SingleValueOpenPropertyAccessNode).Name;
                }
            }

            if (node is SingleValuePropertyAccessNode)
            {
                return (node as SingleValuePropertyAccessNode).Property.Name;
            }

            if (node is SingleValueOpenPropertyAccessNode)
            {
                return (node as SingleValueOpenPropertyAccessNode).Name;
            }

            return null;
        }
        #endregion
    }
}
