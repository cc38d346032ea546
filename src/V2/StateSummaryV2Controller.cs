namespace ElleLix.Historian.ODataV2.V2
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Net;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Web.Http;
  using ElleLix.Historian.Models;
  using ElleLix.Historian.OData;
  using ElleLix.Historian.OData.Helpers;
  using ElleLix.Historian.ODataV2.V2.Entities;
  using ElleLix.Historian.Repositories;
  using ElleLix.Tracing;
  using Microsoft.AspNet.OData;
  using Microsoft.AspNet.OData.Builder;
  using Microsoft.AspNet.OData.Extensions;
  using Microsoft.AspNet.OData.Query;
  using Microsoft.Extensions.DependencyInjection;
  using Microsoft.OData;
  using Microsoft.OData.Edm;
  using DataQueryParameter = ElleLix.Historian.OData.V1.Entities.DataQueryParameter;
  using ProcessValue = ElleLix.Historian.ODataV2.V2.Entities.ProcessValue;
  using StateSummary = ElleLix.Historian.ODataV2.V2.Entities.StateSummary;
  using Summary = ElleLix.Historian.ODataV2.V2.Entities.Summary;

  /// <summary>
  /// State Summary V2 controller
  /// </summary>
  public class StateSummaryV2Controller : ODataControllerBase
  {
    /// <summary>
    /// define entity set for StateSummary
    /// </summary>
    /// <param name="modelBuilder">OData Model Builder</param>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.ODataControllerBase.ConfigureEntity"/>
    public static void ConfigureEntity(ODataModelBuilder modelBuilder)
    {
      var entitySet = modelBuilder.EntitySet<StateSummary>("StateSummary");
      EntityTypeConfiguration<StateSummary> entityType = entitySet.EntityType;
      entityType.HasKey(summaryValue => summaryValue.FQN);
      entityType.HasMany(stateSummary => stateSummary.Raw);
      BuildNavigationLink(entitySet, "FQN", new string[] { "Raw" });

      // GetFQN builds its query options on Summary, the base of the Tags summaries, so Summary is
      // in the model, keyed as they are.
      modelBuilder.EntityType<Summary>().HasKey(summary => summary.FQN);
    }

    private readonly object syncObject = new object();

    /// <summary>
    /// Get StateSummary values by OData query options
    /// </summary>
    /// <param name="opts">OData query</param>
    /// <returns>List of StateSummary values</returns>
    [ProcessQueryable]
    public async Task<IEnumerable<StateSummary>> Get(ODataQueryOptions opts)
    {
      var cts = new CancellationTokenSource();
      cts.CancelAfter(30000);
      var timer = new Stopwatch();
      timer.Start();

      try
      {
        if (!this.IsUserAuthorized())
        {
          throw new HttpResponseException(HttpStatusCode.Unauthorized);
        }

        // handle skip token, it overwrites the query string parameters sent in with the request
        Dictionary<string, object> parsedSkipToken = null;
        string queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

        // Clients can send the token with '+' turned into spaces, as in form-style URL decoding,
        // so spaces are turned back into '+' before decrypting. A null or whitespace token leaves
        // skipTokenId null, which later marks this as a first-page request.
        var skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
        var cacheService = CacheFactory.GetSkipTokenCache();
        SummaryQueryParameter query;

        if (!string.IsNullOrEmpty(skipTokenId))
        {
          var tokenValue = cacheService.RetrieveSkipToken(skipTokenId);

          // A decrypted id with no cached value gets a fresh id, so a next page is stored under a
          // new key. The empty value still goes to ParseSummarySkipToken, and a null result ends
          // the request with an empty array.
          if (string.IsNullOrEmpty(tokenValue))
          {
            skipTokenId = Guid.NewGuid().ToString();
          }

          parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSummarySkipToken(tokenValue);

          if (parsedSkipToken == null)
          {
            ElleLixEventSource.Log.Trace("Skip token tampered");
            return new StateSummary[0];
          }

          // A resumed page takes its whole query from the cached token, so the filter and
          // query-string options of this request only add Top, Skip and user options on top of it.
          query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
        }
        else
        {
          if (opts.Filter != null)
          {
            query = ODataV2.QueryHelper.BuildSummaryQuery(this.Request, opts.Filter, opts);
            ODataV2.QueryHelper.BuildTagFilterQuery(opts, query);
          }
          else
          {
            query = ODataV2.QueryHelper.SetSummaryQueryParameters(this.Request);

            // BuildTagFilterQuery can only be called after we know the start and end times.
            if (string.IsNullOrWhiteSpace(query.TagFilter))
            {
              // With no $filter, a tag filter is required. A request without one gets 204 No
              // Content rather than an empty result set.
              throw new HttpResponseException(HttpStatusCode.NoContent);
            }

            ODataV2.QueryHelper.BuildTagFilterQuery(opts, query);
            QueryTimeHelper.UpdateQueryDateTime(query);
          }
        }

        // Top and Skip are set after the query is built or restored, so they apply to resumed
        // pages as well as first pages.
        query.Top = ODataV2.QueryHelper.PreValidateTop(opts);
        query.Skip = ODataV2.QueryHelper.PreValidateSkip(opts);
        ODataV2.QueryHelper.SetUserQueryOptions(opts, query);

        // if WhereClause is empty, skip FQN query
        if (!string.IsNullOrWhiteSpace(query.WhereClause) && string.IsNullOrEmpty(skipTokenId))
        {
          var fqnRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
          if (fqnRepository is null)
          {
            ElleLixEventSource.Log.Trace("TagRepository is null");
            return new StateSummary[0];
          }

          ODataV2.QueryHelper.GetFqnList(query, fqnRepository);
        }

        var repository = await RepositoryFactory.GetStateSummaryRepositoryAsync(this.User);
        if (repository is null)
        {
          return new StateSummary[0];
        }

        var response = await repository.GetValues(cts.Token, query, parsedSkipToken);

        var summaryList = from summaryValue in response.AsEnumerable()
                          select StateSummary.FromModel(summaryValue);

        // Request.Properties.Add throws on a duplicate key, so each property is added at most once
        // per request.
        this.Request.Properties.Add("LicenseViolation", response.LicenseViolation);

        this.Request.Properties.Add("EnableTimeBasedPagination", response.EnableTimeBasedPagination);

        // A paged response keeps its existing cache id, or gets a new one on the first page, so
        // following pages reuse the same cache entry.
        if (!string.IsNullOrEmpty(response.SkipToken))
        {
          if (skipTokenId == null)
          {
            skipTokenId = Guid.NewGuid().ToString();
          }

          cacheService.StoreSkipToken(skipTokenId, response.SkipToken);

          this.Request.Properties.Add("SkipToken", skipTokenId);
        }
        else
        {
          // When there is no further page, the cache entry is dropped. On a first page skipTokenId
          // is null here, so this call gets a null id.
          cacheService.RemoveSkipToken(skipTokenId);
        }

        if (string.IsNullOrEmpty(queryExpand))
        {
          return summaryList.ToArray();
        }
        else
        {
          // Expansion runs after the skip token is stored, and the GetRaw calls it makes keep the
          // summary's next-page token.
          var resultExpandSummaries = await this.ExpandRawFromSummary(summaryList, queryExpand, opts);
          return resultExpandSummaries.ToArray();
        }
      }
      catch (Exception ex)
      {
        throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving state summary values");
      }
      finally
      {
        // Cancelling in finally releases the 30-second timeout once the method ends, whether it
        // returns or throws.
        cts.Cancel();
        timer.Stop();
        ElleLixEventSource.Log.Trace($"State summary values retrieval took {timer.ElapsedMilliseconds} milliseconds.");
      }
    }

    /// <summary>
    /// gets state summary with key
    /// </summary>
    /// <param name="key">FQN</param>
    /// <param name="opts">OData query options</param>
    /// <returns>list of state summary</returns>
    /// <response code="500">Internal Server Error</response>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.Get(string, ODataQueryOptions)"/>
    [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.SkipToken | AllowedQueryOptions.Filter, AllowedLogicalOperators = AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.And, AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
    public async Task<IEnumerable<StateSummary>> Get([FromODataUri]string key, ODataQueryOptions opts)
    {
      var cts = new CancellationTokenSource();
      cts.CancelAfter(30000);
      var timer = new Stopwatch();
      timer.Start();

      try
      {
        if (!this.IsUserAuthorized())
        {
          throw new HttpResponseException(HttpStatusCode.Unauthorized);
        }

        // handle skip token, it overwrites the query string parameters sent in with the request
        Dictionary<string, object> parsedSkipToken = null;
        string queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

        var skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
        var cacheService = CacheFactory.GetSkipTokenCache();
        SummaryQueryParameter query;
        if (!string.IsNullOrEmpty(skipTokenId))
        {
          var tokenValue = cacheService.RetrieveSkipToken(skipTokenId);

          if (string.IsNullOrEmpty(tokenValue))
          {
            skipTokenId = Guid.NewGuid().ToString();
          }

          parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSummarySkipToken(tokenValue);
          if (parsedSkipToken == null)
          {
            ElleLixEventSource.Log.Trace("Skip token tampered");
            return new StateSummary[0];
          }

          query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
        }
        else
        {
          // The key is decoded and escaped before being quoted into the filter, so a quote inside
          // an FQN cannot end the literal early. Any client $filter is joined to the key filter
          // with 'and', in parentheses so that an 'or' in it stays under the key.
          var strFilterParameter = $"FQN eq '{StringExtension.EscapeODataFilter(DecodeKeyValue(key))}'";

          var strFilterValue = opts.Filter is null ? strFilterParameter : $"{strFilterParameter} and ({opts.Filter.RawValue})";

          var rawParameterList = new Dictionary<string, string> { { "$filter", strFilterValue } };
          // The key is only reachable through a filter expression, so a $filter option is built by
          // hand from the combined string and parsed against the current context.
          var filterClause = new FilterQueryOption(strFilterValue, opts.Context, BuildQueryOptionParser(opts.Context, rawParameterList));

          // it doesn't support key filter, so it has to be constructed and pass to the method.
          query = ODataV2.QueryHelper.BuildSummaryQuery(this.Request, filterClause, opts);
        }

        var repository = await RepositoryFactory.GetStateSummaryRepositoryAsync(this.User);
        if (repository is null)
        {
          return new StateSummary[0];
        }

        var response = await repository.GetValues(cts.Token, query, parsedSkipToken);

        var summaryList = from summaryValue in response.AsEnumerable()
            select StateSummary.FromModel(summaryValue);

        this.Request.Properties.Add("LicenseViolation", response.LicenseViolation);

        if (!string.IsNullOrEmpty(response.SkipToken))
        {
          if (skipTokenId == null)
          {
            skipTokenId = Guid.NewGuid().ToString();
          }

          cacheService.StoreSkipToken(skipTokenId, response.SkipToken);
          this.Request.Properties.Add("SkipToken", skipTokenId);
        }
        else
        {
          cacheService.RemoveSkipToken(skipTokenId);
        }

        if (string.IsNullOrEmpty(queryExpand))
        {
          return summaryList.ToArray();
        }
        else
        {
          var resultExpandSummaries = await this.ExpandRawFromSummary(summaryList, queryExpand, opts);
          return resultExpandSummaries.ToArray();
        }
      }
      catch (Exception ex)
      {
        throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving state summary values");
      }
      finally
      {
        cts.Cancel();
        timer.Stop();
        ElleLixEventSource.Log.Trace($"State summary values retrieval took {timer.ElapsedMilliseconds} milliseconds.");
      }
    }

    /// <summary>
    /// returns links to the raw values of a state summary
    /// </summary>
    /// <param name="key">FQN</param>
    /// <param name="navigationProperty">name of the navigation property</param>
    /// <param name="opts">OData query options</param>
    /// <returns>list of link URLs</returns>
    /// <response code="500">Internal Server Error</response>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetRaw(string, ODataQueryOptions)"/>
    [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Select)]
    [HttpGet]
    public async Task<IEnumerable<string>> CreateLink([FromODataUri]string key, string navigationProperty, ODataQueryOptions opts)
    {
      // A new query context typed as ProcessValue is made, so options are parsed against raw
      // values rather than summaries.
      var localOpts = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue), opts.Context.Path), this.Request);
      // '{0}' is the summary key and '{1}' is each raw value's FQN. Both are filled in by
      // string.Format below.
      var url = this.GetBaseUrl() + @"/Historian/v1/StateSummary('{0}')/" + navigationProperty + @"('{1}')";
      var data = await this.GetRaw(key, localOpts);
      return from value in data
             select string.Format(url, key, value.FQN);
    }

    /// <summary>
    /// get the FQN from the returned state summary records
    /// </summary>
    /// <param name="key">FQN</param>
    /// <returns>Literal string of FQN</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetTagName(string)"/>
    public async Task<IHttpActionResult> GetFQN([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildSummaryQueryOptions();
      var data = await this.Get(key, newQueryOptions);
      // A key without summaries in the range is not found.
      var first = data.FirstOrDefault();
      if (first == null)
      {
        return this.NotFound();
      }

      return this.Ok(first.FQN);
    }

    /// <summary>
    /// get FQN of the first process value from query
    /// </summary>
    /// <param name="key">FQN from query url</param>
    /// <returns>FQN as string</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetProcessValueTagName(string)"/>
    public async Task<IHttpActionResult> GetProcessValueFQN([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildProcessValueQueryOptions();
      var resultRaw = await this.GetRaw(key, newQueryOptions);
      // First() throws when no raw value matches the key. The same holds for the other
      // single-field getters below.
      var result = resultRaw.First().FQN;
      return this.Ok(result);
    }

    /// <summary>
    /// Get date time of the first process value from query
    /// <param name="key">FQN from query url</param>
    /// <returns>DateTimeOffset as string</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetProcessValueDateTime(string)"/>
    /// </summary>
    public async Task<IHttpActionResult> GetProcessValueDateTime([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildProcessValueQueryOptions();
      var resultRaw = await this.GetRaw(key, newQueryOptions);
      var result = resultRaw.First().DateTime;
      return this.Ok(result);
    }

    /// <summary>
    /// Get opc quality of the first process value from query
    /// </summary>
    /// <param name="key">FQN from query url</param>
    /// <returns>Int from OPC enum</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetProcessValueOpcQuality(string)"/>
    public async Task<IHttpActionResult> GetProcessValueOpcQuality([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildProcessValueQueryOptions();
      var resultRaw = await this.GetRaw(key, newQueryOptions);
      var result = resultRaw.First().OpcQuality;
      return this.Ok(result);
    }

    /// <summary>
    /// get text from the first process value in query
    /// </summary>
    /// <param name="key">FQN fromquery url</param>
    /// <returns>text from process value</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetProcessValueText(string)"/>
    public async Task<IHttpActionResult> GetProcessValueText([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildProcessValueQueryOptions();
      var resultRaw = await this.GetRaw(key, newQueryOptions);
      var result = resultRaw.First().Text;
      return this.Ok(result);
    }

    /// <summary>
    /// Get value of the first process value from query
    /// </summary>
    /// <param name="key">FQN from query url</param>
    /// <returns>value of the process value</returns>
    /// <response code="400">Bad Request</response>
    /// <seealso cref="ElleLix.Historian.ODataV2.V1.TagsV2Controller.GetProcessValueValue(string)"/>
    public async Task<IHttpActionResult> GetProcessValueValue([FromODataUri]string key)
    {
      var newQueryOptions = this.BuildProcessValueQueryOptions();
      var resultRaw = await this.GetRaw(key, newQueryOptions);
      var result = resultRaw.First().Value;
      return this.Ok(result);
    }

    /// <summary>
    /// build new query option from current context and request,
    /// it is used for getting server URI to build paging skip
    /// token page in OData response.
    /// </summary>
    /// <returns>new query option object</returns>
    private ODataQueryOptions BuildProcessValueQueryOptions()
    {
      return new ODataQueryOptions(
        new ODataQueryContext(
          this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
          typeof(ProcessValue),
          this.Request.ODataProperties().Path),
        this.Request);
    }

    /// <summary>
    /// build new query option from current context and request,
    /// it is used for getting server URI to build paging skip
    /// token page in OData response.
    /// </summary>
    /// <returns>new query option object</returns>
    private ODataQueryOptions BuildSummaryQueryOptions()
    {
      return new ODataQueryOptions(
        new ODataQueryContext(
          this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
          typeof(Summary),
          this.Request.ODataProperties().Path),
        this.Request);
    }

    /// <summary>
    /// Builds copies of the summaries with Raw filled from one GetRaw call per summary. Summaries
    /// not expanded get an empty list.
    /// </summary>
    private async Task<IEnumerable<StateSummary>> ExpandRawFromSummary(IEnumerable<StateSummary> result, string expand, ODataQueryOptions opts)
    {
      var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
      var options = new ODataQueryOptions(opts.Context, this.Request);
      // result is a deferred query, so it is enumerated here and again when the copies are
      // projected below.
      foreach (StateSummary s in result)
      {
        // Raw is fetched once per FQN and shared by that tag's summaries.
        if (expand.Contains("Raw") && !dictRaw.ContainsKey(s.FQN))
        {
          dictRaw.Add(s.FQN, await this.GetRaw(s.FQN, options));
        }
      }

      return from stateSummary in result
             select new StateSummary
             {
               FQN = stateSummary.FQN,
               Raw = (!dictRaw.ContainsKey(stateSummary.FQN)) ? new List<ProcessValue>() : dictRaw[stateSummary.FQN],
               StartDateTime = stateSummary.StartDateTime,
               EndDateTime = stateSummary.EndDateTime,
               OpcQuality = stateSummary.OpcQuality,
               Value = stateSummary.Value,
               Text = stateSummary.Text,
               Average = stateSummary.Average,
               Minimum = stateSummary.Minimum,
               Maximum = stateSummary.Maximum,
               Total = stateSummary.Total,
               Percent = stateSummary.Percent,
               Count = stateSummary.Count,
               AverageContained = stateSummary.AverageContained,
               MinimumContained = stateSummary.MinimumContained,
               MaximumContained = stateSummary.MaximumContained,
               TotalContained = stateSummary.TotalContained,
               PercentContained = stateSummary.PercentContained,
               CountContained = stateSummary.CountContained,
               LastDateTime = stateSummary.LastDateTime
             };
    }

    /// <summary>
    /// Gets the state summary values by DST ranges.
    /// </summary>
    /// <param name="query">The state summary query parameter.</param>
    /// <param name="token">The token of task.</param>
    /// <param name="stateSummaryRepository">The state summary repository.</param>
    /// <returns>The summary value by divided Range.</returns>
    private IEnumerable<StateSummary> GetStateSummaryByDSTValues(SummaryQueryParameter query, CancellationToken token, IStateSummaryRepository stateSummaryRepository)
    {
      // Splits the requested time range at daylight-saving changes for the query's time zone and
      // queries each part on its own, so each daily bucket matches local days.
      TimeZoneHelper timeZoneHelper = new TimeZoneHelper(TimeZoneHelper.GetTimeZoneName(query.TimeZone));
      var ranges = timeZoneHelper.ConvertToRanges(query);
      List<StateSummary> resultSummaries = new List<StateSummary>();
      // At most five range queries run at once against the repository.
      ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 5 };
      Parallel.ForEach(ranges, parallelOptions, queryRange =>
      {
        // Each range gets its own clone, so the parallel workers never change the shared query.
        SummaryQueryParameter localQuery = (SummaryQueryParameter)query.Clone();
        localQuery.StartTime = queryRange.Item1;
        localQuery.EndTime = queryRange.Item2;
        localQuery.Resolution = queryRange.Item3;
        // The timeout is set to zero on each range query. Cancellation still comes from the shared
        // token.
        localQuery.QueryTimeout = 0;
        // Parallel.ForEach bodies are synchronous, so the async call is run and waited on here.
        var response = Task.Run(() => stateSummaryRepository.GetValues(token, localQuery)).GetAwaiter().GetResult();
        var result = (from summaryValue in response.AsEnumerable()
                      select StateSummary.FromModel(summaryValue));
        // List<T> is not thread-safe, so results from the parallel workers are added under the
        // lock.
        lock (syncObject)
        {
          resultSummaries.AddRange(result);
        }
      });

      // Parallel completion order is not fixed, so the results are sorted by start time to restore
      // time order.
      return resultSummaries.OrderBy(summary => summary.StartDateTime);
    }

    /// <summary>
    /// Post with DataQueryParameter.
    /// </summary>
    /// <param name="dataQueryParameter">parameters that submitted for the post request.</param>
    /// <returns>State Summary.</returns>
    [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
    public async Task<IEnumerable<StateSummary>> Post([FromBody]DataQueryParameter dataQueryParameter)
    {
      var cts = new CancellationTokenSource();
      cts.CancelAfter(30000);
      var timer = new Stopwatch();
      timer.Start();
      try
      {
        if (!this.IsUserAuthorized())
        {
          throw new HttpResponseException(HttpStatusCode.Unauthorized);
        }

        // The tag filter is applied only after BuildSummaryQuery has set the start and end times.
        var query = ElleLix.Historian.OData.QueryHelper.BuildSummaryQuery(dataQueryParameter);

        // BuildTagFilterQuery can only be called after we know the start and end times.
        if (!string.IsNullOrWhiteSpace(dataQueryParameter.TagFilter))
        {
          query.TagFilter = dataQueryParameter.TagFilter;
          ODataV2.QueryHelper.BuildTagFilterQuery(new ODataQueryOptions(new ODataQueryContext(this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(), typeof(StateSummary), this.Request.ODataProperties().Path), this.Request), query);
        }

        // if WhereClause is empty, skip FQN query
        if (!string.IsNullOrWhiteSpace(query.WhereClause))
        {
          var tagRepository = await RepositoryFactory.GetTagRepositoryAsync(this.User);
          if (tagRepository is null)
          {
            ElleLixEventSource.Log.Trace("TagRepository is null");
            return new StateSummary[0];
          }

          ODataV2.QueryHelper.GetFqnList(query, tagRepository);
        }

        var repository = await RepositoryFactory.GetStateSummaryRepositoryAsync(this.User);

        // handle when repository is null and avoid problems
        if (repository is null)
        {
          return new StateSummary[0];
        }

        IEnumerable<StateSummary> result = null;

        // The DST split applies only to DAILY predefined summaries, and only when the query's time
        // zone has a daylight-saving change. That path returns no skip token and no
        // LicenseViolation.
        if (!string.IsNullOrWhiteSpace(dataQueryParameter.PredefinedSummary) && dataQueryParameter.PredefinedSummary.Equals("DAILY", StringComparison.InvariantCultureIgnoreCase) &&
          TagsV2Controller.IsDSTAvailable(query))
        {
          result = this.GetStateSummaryByDSTValues(query, cts.Token, repository);
        }
        else
        {
          var response = await repository.GetValues(cts.Token, query);
          result = from summaryValue in response.AsEnumerable()
                   select StateSummary.FromModel(summaryValue);

          var cacheService = CacheFactory.GetSkipTokenCache();
          this.Request.Properties.Add("LicenseViolation", response.LicenseViolation);
          if (!string.IsNullOrEmpty(response.SkipToken))
          {
            var skipTokenId = Guid.NewGuid().ToString();

            cacheService.StoreSkipToken(skipTokenId, response.SkipToken);
            this.Request.Properties.Add("SkipToken", skipTokenId);
            // On this path EnableTimeBasedPagination is added only when there is a next page,
            // unlike Get, which always adds it.
            this.Request.Properties.Add("EnableTimeBasedPagination", response.EnableTimeBasedPagination);
          }
        }

        if (result == null)
        {
          return new StateSummary[0];
        }

        if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
        {
          var context = new ODataQueryContext(
            this.Request.GetRequestContainer().GetRequiredService<IEdmModel>(),
            typeof(StateSummary),
            this.Request.ODataProperties().Path);

          var parsedSelectRawParameter = new SelectExpandQueryOption(
            dataQueryParameter.Select,
            string.Empty,
            context,
            BuildQueryOptionParser(
              context,
              new Dictionary<string, string> { { "$select", dataQueryParameter.Select } }));
          // The posted $select is parsed and set on the request, so the OData serializer applies
          // it as if it came from the query string.
          this.Request.ODataProperties().SelectExpandClause = parsedSelectRawParameter.SelectExpandClause;
          this.Request.Properties.Add("select", dataQueryParameter.Select);
        }

        if (dataQueryParameter.Top.HasValue)
        {
          this.Request.Properties.Add("top", dataQueryParameter.Top.Value);
        }

        return result.ToArray();
      }
      catch (Exception ex)
      {
        throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving state summary values");
      }
      finally
      {
        cts.Cancel();
        timer.Stop();
        ElleLixEventSource.Log.Trace($"State summary values retrieval took {timer.ElapsedMilliseconds} milliseconds.");
      }
    }

    /// <summary>
    /// Gets the value with raw string of key.
    /// </summary>
    /// <param name="key">The string from route.</param>
    /// <param name="opts">OData parameters</param>
    /// <returns>The raw values</returns>
    [ProcessQueryable]
    public async Task<IEnumerable<ProcessValue>> GetRaw([FromODataUri]string key, ODataQueryOptions opts)
    {
      var cts = new CancellationTokenSource();
      cts.CancelAfter(30000);

      // Measure the time it takes to execute this method
      var timer = new Stopwatch();
      timer.Start();

      // Record the process value retrieval request
      HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();

      try
      {
        if (!this.IsUserAuthorized())
        {
          throw new HttpResponseException(HttpStatusCode.Unauthorized);
        }

        // handle skip token, it overwrites the query string parameters sent in with the request
        Dictionary<string, object> parsedSkipToken = null;

        HistorianQueryParameter query = null;
        var cacheService = CacheFactory.GetSkipTokenCache();

        // decrypt the skip token if one was sent in.
        var skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));

        // if it exists, it is either a cache id or a literal skip token.
        if (!string.IsNullOrEmpty(skipTokenId))
        {
          string tokenValue;

          // non literal skip tokens do not have a delimiter
          if (!skipTokenId.Contains("|"))
          {
            tokenValue = cacheService.RetrieveSkipToken(skipTokenId);

            if (string.IsNullOrEmpty(tokenValue))
            {
              skipTokenId = Guid.NewGuid().ToString();
            }
          }
          else
          {
            tokenValue = skipTokenId;
            skipTokenId = null;
          }

          parsedSkipToken = ElleLix.Historian.OData.QueryHelper.ParseSkipToken(tokenValue);

          if (parsedSkipToken == null)
          {
            ElleLixEventSource.Log.Trace("Skip token tampered");
            return new ProcessValue[0];
          }

          query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
        }
        else
        {
          var strFilterParameter = $"FQN eq '{StringExtension.EscapeODataFilter(DecodeKeyValue(key))}'";
          var strFilterValue = opts.Filter is null ? strFilterParameter : $"{strFilterParameter} and ({opts.Filter.RawValue})";
          var filterClause = new FilterQueryOption(
            strFilterValue,
            opts.Context,
            BuildQueryOptionParser(opts.Context, new Dictionary<string, string> { { "$filter", strFilterValue } }));

          // it doesn't support key filter, so it has to be constructed and pass to the method.
          query = ODataV2.QueryHelper.BuildQuery(this.Request, filterClause);
          // BuildQuery collects every FQN of the joined filter; the values are the key's alone.
          query.FullyQualifiedTagNames = new[] { DecodeKeyValue(key) };
        }

        query.Top = ODataV2.QueryHelper.PreValidateTop(opts);
        query.Skip = ODataV2.QueryHelper.PreValidateSkip(opts);
        ODataV2.QueryHelper.SetUserQueryOptions(opts, query);
        var repository = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);
        if (repository is null)
        {
          return new List<ProcessValue>();
        }

        var response = await repository.GetValues(cts.Token, query, parsedSkipToken);

        // $expand=Raw calls this on the summary's request, which already holds both keys.
        this.Request.Properties["LicenseViolation"] = response.LicenseViolation;

        if (!string.IsNullOrEmpty(response.SkipToken) && !this.Request.Properties.ContainsKey("SkipToken"))
        {
          if (skipTokenId == null)
          {
            skipTokenId = Guid.NewGuid().ToString();
          }

          cacheService.StoreSkipToken(skipTokenId, response.SkipToken);
          this.Request.Properties.Add("SkipToken", skipTokenId);
        }
        else
        {
          cacheService.RemoveSkipToken(skipTokenId);
        }

        // ProcessValue.FromModel is given the query, so each value can be shaped by the query's
        // options.
        return response.AsEnumerable().Select(v => ProcessValue.FromModel(v, query)).ToArray();
      }
      catch (Exception ex)
      {
        throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values");
      }
      finally
      {
        cts.Cancel();
        timer.Stop();
        // The elapsed time is recorded as a performance counter rather than as a trace line, as
        // the other actions do.
        HistorianPerformanceCounter.RecordProcessValueRetrievalTime(timer.Elapsed);
      }
    }
  }
}
