using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.ODataV2.V2.Entities;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace ElleLix.Historian.ODataV2.V2
{
    public class TagGroupsV2Controller : ODataControllerBase
    {

        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var tagGroups = modelBuilder.EntitySet<TagGroup>("TagGroups");
            // GroupID is the key used by the entity routes and by the navigation links built
            // below.
            tagGroups.EntityType.HasKey(tg => tg.GroupID);
            tagGroups.EntityType.HasMany(tg => tg.Tags);
            tagGroups.EntityType.HasMany(tg => tg.Groups);
            string[] navigations = { "Tags", "Groups" };
            // The navigation names must match the Tags and Groups property names configured just
            // above.
            BuildNavigationLink(tagGroups, "GroupID", navigations);
        }

        /// <summary>
        ///     Get TagGroups
        /// </summary>
        /// <returns></returns>
        [ProcessQueryable]
        public async Task<IEnumerable<TagGroup>> Get(ODataQueryOptions opts)
        {

            try
            {
                string queryExpand = (opts.SelectExpand != null) ? opts.SelectExpand.RawExpand : String.Empty;


                // Authorization is checked before any repository call or impersonation takes
                // place.
                if ( ! IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                ITagGroupRepository repoTagGroup = await this.RepositoryFactory.GetTagGroupRepositoryAsync(this.User);
                // With no repository, the result is an empty set rather than an error.
                if (repoTagGroup == null) return new TagGroup[0];
                this.ImpersonateUser();

                var top = QueryHelper.PreValidateTop(opts);
                var skip = QueryHelper.PreValidateSkip(opts);
                var filter = opts.Filter?.RawValue;
                // Spaces are turned back into '+' before decrypting, since a '+' in the token
                // reads as a space once the query string is decoded. A blank token counts as
                // offset 0.
                var skipToken = Convert.ToInt32(string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? "0" : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")));

                IEnumerable<Models.TagGroup> groupModels;

                //Rest of the reporting clients as well as Excel, since they do not support $skiptoken, need special attention
                //Send the only results from impersonated user and hence no post Filtering is needed.
                if (!IsOnPremise)
                {
                    groupModels = repoTagGroup.GetAll(filter, null);
                    // The offset is $skip plus the decrypted skip token, so $skip=10 with a token
                    // of 20 starts at item 30. The filter goes to the repository here, and the
                    // paging is done in memory.
                    groupModels = this.ApplySkipAndTop(groupModels, skip + skipToken, top).Skip(skipToken + skip);
                }
                else //For clients that handle skiptoken or to give rest of the client the complete list
                {
                    // On premise the repository gets no filter and takes the combined offset as a
                    // string, so only $top is applied here.
                    groupModels = repoTagGroup.GetAll(null, (skip + skipToken).ToString());
                    groupModels = this.ApplySkipAndTop(groupModels, 0, top);
                }

                var results = groupModels.Select(TagGroup.FromModel).ToArray();

                // Now that we got the list, we need to see if client asked for the Tags alongsider Tag Group. 
                // But before that make sure if the user is authorized to the Tags or not. In case the user is not authorized, trim the results from empty TAGS

                var tagsByGroupId = new Dictionary<string, IEnumerable<Tag>>();
                var childGroupsByGroupId = new Dictionary<string, IEnumerable<TagGroup>>();

                // This is a substring match on the raw $expand, so any expand text containing
                // "Tags" triggers it. Tags are fetched only for authorized users; otherwise every
                // group gets an empty Tags list.
                if (! string.IsNullOrWhiteSpace(queryExpand) && queryExpand.Contains("Tags") && IsUserAuthorized())
                {
                    //Tags have to be queried on demand.
                    // They are fetched without the list's options, so the groups' paging, filter
                    // and skip token do not also apply to each group's tags.
                    foreach (var tg in results)
                    {
                        // The entries are keyed by GroupID, the entity key, so groups that share
                        // a name each keep their own tags.
                        tagsByGroupId.Add(tg.GroupID, await FetchTags(tg.GroupID));
                    }
                }
                
                if (! string.IsNullOrWhiteSpace(queryExpand) && queryExpand.Contains("Groups"))
                {
                    //Groups have to be queried on demand.

                    foreach (var tg in results)
                    {
                        // Nested groups are fetched one group at a time, with a separate
                        // repository query for each result and without the list's options.
                        childGroupsByGroupId.Add(tg.GroupID, await FetchGroups(tg.GroupID));
                    }
                }
                
                // Groups with no fetched entry get empty lists rather than null, so the serialized
                // navigation collections are never null.
                return results.Select(tg => new TagGroup
                {
                    ParentID = tg.ParentID,
                    GroupID = tg.GroupID,
                    Type = tg.Type,
                    GroupName = tg.GroupName,
                    Scope = tg.Scope,
                     Tags = ( tagsByGroupId.ContainsKey(tg.GroupID) ) ? tagsByGroupId[tg.GroupID] : new List<Tag>(),
                     Groups = (childGroupsByGroupId.ContainsKey(tg.GroupID)) ? childGroupsByGroupId[tg.GroupID] : new List<TagGroup>(),
                });
            }
            catch (Exception e)
            {
                throw e.CommonExceptionHandler("Error retrieving tag groups");
            }
            finally
            {
                // This runs on every exit path, including the early empty return that happens
                // before ImpersonateUser is called.
                this.UndoImpersonateUser();
            }
        }

        [ProcessQueryable]
        public async Task<IEnumerable<TagGroup>> GetGroups([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                return await FetchGroups(key, opts);
            }
            catch (Exception e)
            {
                throw e.CommonExceptionHandler("Error retrieving tag groups");
            }
        }

        /// <summary>
        ///     Get TagGroup
        /// </summary>
        /// <returns></returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format)]
        public async Task<IEnumerable<TagGroup>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                string queryExpand = (opts.SelectExpand != null) ? opts.SelectExpand.RawExpand : String.Empty;

                var tagGroup = await FetchGroup(key);
                
                // Check if the tags have been requested if so then query it and merge.
                // But check of the user has the authorization or not.
                if (IsUserAuthorized())
                {
                    // queryExpand is never null here, so Contains is safe even when there is no
                    // $expand.
                    tagGroup.Tags = (queryExpand.Contains("Tags"))
                        ? await FetchTags(tagGroup.GroupID)
                        : new List<Tag>();
                }
                else
                {
                    tagGroup.Tags = new List<Tag>();
                }

                // Check if the nested tag groups has been requested if it has them query it to merge.
                tagGroup.Groups = queryExpand.Contains("Groups")
                                ? await FetchGroups(tagGroup.GroupID) 
                                : new List<TagGroup>();

                // The single group is wrapped in an array to match the collection return type.
                return new[] { tagGroup };
            }
            catch (Exception e)
            {
                throw e.CommonExceptionHandler("Error retrieving tag groups");
            }
            finally
            {
                this.UndoImpersonateUser();
            }
        }

        /// <summary>
        /// It the point of reference from where the graph has to be traversed. 
        /// Key is the point of reference from where Groups tend to go
        /// navigationProperty is the name of the member variable in TagGroup which is pointing 
        /// to the another collection of objects.
        /// In other words we create a link to the The items of the navigationProperty i.e relate name  
        /// </summary>
        /// <param name="key">Navigation Source primary property to link from </param>
        /// <param name="navigationProperty">navigation property which is to be linked from the Navigation source</param>
        /// <returns></returns>
        [HttpGet, EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty)
        {
            try
            {
                // {0} is filled with the tag FQN or the group name for each linked item, its
                // quotes doubled for the key literal and escaped for the URL.
                var tagsLink = this.GetBaseUrl() + "/Historian/v1/Tags('{0}')";
                var groupsLink = this.GetBaseUrl() + "/Historian/v1/Groups('{0}')";


                if (navigationProperty == "Tags")
                {
                    // For "Tags" the links point at each tag's FQN, and they require the same
                    // authorization as the tags themselves. Any other navigation property value
                    // falls through to group links.
                    if (!IsUserAuthorized())
                    {
                        throw new HttpResponseException(HttpStatusCode.Unauthorized);
                    }

                    return (await FetchTags(key)).Select(tag => string.Format(tagsLink, Uri.EscapeDataString(tag.FQN.Replace("'", "''"))));
                }

                return (await FetchGroups(key)).Select(group => string.Format(groupsLink, Uri.EscapeDataString(group.GroupName.Replace("'", "''"))));
            }
            finally
            {
                this.UndoImpersonateUser();
            }

        }

        /// <summary>
        /// key is the GroupID where as a filter can act as a filter for the returrned set of navigation properties i.e. Tags
        /// </summary>
        /// <param name="key"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        [ProcessQueryable]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {

                // Tags of a group require the same authorization as the group list.
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                return await FetchTags(key, opts);
            }
            catch (Exception e)
            {
                throw e.CommonExceptionHandler("Error retrieving tag groups");
            }
            finally
            {
                this.UndoImpersonateUser();
            }
        }

        #region Utilities

        /// <summary>
        /// Throws 404 for a blank key, a missing repository or an unknown group. Impersonation is
        /// undone before the model is mapped.
        /// </summary>
        private async Task<TagGroup> FetchGroup(string key)
        {
            Models.TagGroup tagGroup;

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                ITagGroupRepository repoTagGroup = await this.RepositoryFactory.GetTagGroupRepositoryAsync(this.User);
                if (repoTagGroup == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                this.ImpersonateUser();
                tagGroup = await repoTagGroup.GetTagGroupByIdAsync(key);
                if (tagGroup == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

            }
            finally
            {
                this.UndoImpersonateUser();
            }

            return TagGroup.FromModel(tagGroup);
        }

        /// <summary>
        /// This method fetches the list of the tg (nested tag groups) of the given tgs parent. 
        /// </summary>
        /// <param name="key"> TagName of the root of the subtree</param>
        /// <param name="opts">ODataQueryOptions specified by the user in the query</param>
        /// <returns></returns>
        private async Task<IEnumerable<TagGroup>> FetchGroups(string key, ODataQueryOptions opts = null)
        {
            TagGroup[] results = null;

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                ITagGroupRepository repoTagGroup = await this.RepositoryFactory.GetTagGroupRepositoryAsync(this.User);
                if (repoTagGroup == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                // Without query options, skip and token stay 0 and top takes the default.
                var top = QueryHelper.PreValidateTop(opts);
                var skip = 0;
                var skipToken = 0;

                if (opts != null)
                {
                    top = QueryHelper.PreValidateTop(opts);
                    skip = QueryHelper.PreValidateSkip(opts);
                    skipToken = Convert.ToInt32(string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? "0" : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")));
                }

                // In case of Reporting Applications like Excel where ODataQueryOptions is null, we need to get all the results as soon we get them 
                // So that $skip and $top special attention can be given, else client may not function as excpected.

                this.ImpersonateUser();

                if (IsOnPremise) //For clients that Support paging via SkipToken. SkipToken will (Skip and Top will also work) also take over.
                {
                    // On premise the parent key and the combined offset go to the repository, and
                    // only top is applied afterwards.
                    results = repoTagGroup.GetAll(key, (skip + skipToken).ToString()).Select(TagGroup.FromModel).Take(top).ToArray();
                }
                else //For Clients that do not Support SkipToken based paging.(Explicit Skip and Top are assumed)
                {
                    // On the cloud path every group is loaded and the children are picked in
                    // memory by ParentID before paging.
                    results = repoTagGroup.GetAll(null, null).Where((tg) => (tg.ParentID == key)).Select(TagGroup.FromModel).ToArray();
                    
                    results = this.ApplySkipAndTop(results, skip + skipToken, top).Skip(skipToken + skip).ToArray();
                }
            }
            finally
            {
                this.UndoImpersonateUser();
            }
            return results;
        }

        private async Task<IEnumerable<Tag>> FetchTags(string key, ODataQueryOptions opts = null)
        {
            
            ITagRepository repository = await this.RepositoryFactory.GetTagRepositoryAsync(this.User);
            if (repository == null)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            
            //To prevent wasteful load on system
            var top = QueryHelper.PreValidateTop(opts);
            // Caps the page at 500 tags, so $top=1000 yields at most 500.
            top = (top > 500) ? 500 : top;

            var skip = QueryHelper.PreValidateSkip(opts);

            // Unlike the group paths, the decrypted token is kept as a string and passed to the
            // repository as is.
            var skipToken = string.IsNullOrWhiteSpace(opts?.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));

            IEnumerable<Tag> tags;

            // In OnPremise case, tags from the desired path can be queried by passing the parameter i.e. the path in the filter itself, 
            // Temporarily we are just impersonating the user to bypass the path check, and later on modifying the filter itself. 
            if (IsOnPremise)
            {
                this.ImpersonateUser();
                IEnumerable<Models.Tag> modelTags = repository.GetAllTags(new Models.TagRepositoryRequest()
                {
                    Filter = opts?.Filter?.RawValue,
                    SkipToken = skipToken,
                    Top = top,
                    Skip = skip,
                    IncludeExtendedProperties = true,
                    Key = key,
                    Count =  (opts?.Count != null)
                }).ToList();

                // When $count is requested, the repository result is returned without trimming to
                // top.
                if (opts?.Count == null)
                {
                    modelTags = modelTags.Take(top);
                }
                tags = modelTags.Select(Tag.FromModel);
            }
            else //However in the case of cloud, we need to know the filter first. 
            {
                ITagGroupRepository repoGroup = await this.RepositoryFactory.GetTagGroupRepositoryAsync(this.User);
                if (repoGroup == null)
                {
                    throw new HttpResponseException(HttpStatusCode.BadRequest);
                }

                var group = await repoGroup.GetTagGroupByIdAsync(key);
                if (group == null)
                {
                    // A missing group gives 204 No Content here, while FetchGroup answers 404 for
                    // the same case.
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                IEnumerable<Models.Tag> modelTags = repository.GetAllTags(new Models.TagRepositoryRequest()
                {
                    Filter = opts?.Filter?.RawValue,
                    SkipToken = skipToken,
                    IncludeExtendedProperties = true,
                    Top = top,
                    Skip = skip, 
                    // Now that we have the tag group, apply the path as where clause since deeper paths have not been captured by them.
                    WhereClause = "t['Source'] = '" + (group.GroupName ?? string.Empty).Replace("'", "''") + "'"
                    , Count = (opts?.Count != null)
                }).ToList();

                if (opts?.Count == null)
                {
                    // On the cloud path, when $count is absent the in-memory result is trimmed by
                    // skip and top.
                    modelTags = this.ApplySkipAndTop(modelTags, skip, top).Skip(skip);
                }

                tags = modelTags.Select(Tag.FromModel);

                // Post the results set the skip token. It will help for future pagination
                if (tags.Count() > 0)
                {
                    // The FQN of the last tag on this page is stored on the request as the skip
                    // token for the next page. It is only set when the page has at least one tag.
                    Request.Properties["SkipToken"] = tags.LastOrDefault().FQN;
                }
            }
            return tags.ToArray();
        }
        #endregion
    }
}
