/*
 * Exposes chart click events over OData. ConfigureEntity registers the entity set, Get reads the
 * events from a repository obtained for the current User and wraps them in one container object,
 * and Post converts the incoming events to models and hands them to that repository. Both actions
 * pass any exception to CommonUtil.CommonExceptionHandler and throw whatever it returns.
 */
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.WeldaDor.Entities;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace ElleLix.Historian.ODataV2.V2
{
    public class ChartClickEventsV2Controller : ODataControllerBase
    {
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The name given here becomes the entity set's name in the OData model.
            modelBuilder.EntitySet<ChartClickEvents>("ChartClickEvents");
        }

        /// <summary>
        /// Retrieves the Chart Events.
        /// </summary>
        /// <response code="200">Success.</response>
        /// <response code="500">Bad request, Input is null or empty object.</response>
        [ResponseType(typeof(List<ChartClickEvents>))]
        [EnableQuery]
        [HttpGet]
        public async Task<IHttpActionResult> Get()
        {
            try
            {
                // The repository is fetched for the calling User on every request before its
                // events are converted to entity form.
                var results = ChartClickEvents.ToEntity(await (await this.RepositoryFactory.GetChartClickEventRepositoryAsync(User)).GetEventsAsync());
                if (results == null)
                {
                    // This exception is thrown inside the try, so the catch below passes it to the
                    // common handler like any other failure.
                    throw new HttpResponseException(new HttpResponseMessage()
                    {
                        Content = new StringContent("Error occured while getting events.")
                    });
                }
                // All events are nested in a single wrapper's Events collection, so the returned
                // list always holds exactly one element.
                var chart = new ChartClickEvents()
                {
                    Events = results
                };
                var response = new List<ChartClickEvents>() { chart };
                return Ok(response);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error occured");
            }
        }

        /// <summary>
        /// Adds the Chart Events.
        /// </summary>
        /// <response code="200">Success.</response>
        /// <response code="500">Bad request, Input List is null or empty.</response>
        [ResponseType(typeof(bool))]
        [HttpPost]
        public async Task<IHttpActionResult> Post(ChartClickEvents events)
        {
            try
            {
                // Rejects both a null body and a body whose Events is null; an empty list still
                // passes through to the repository.
                if (events?.Events == null)
                {
                    throw new ArgumentException("Bad request, Input is null or empty object");
                }

                var repository = await this.RepositoryFactory.GetChartClickEventRepositoryAsync(User);
                var eventModels = ChartClickEvents.ToModel(events.Events);

                var results = await repository.PostEventAsync(eventModels);
                // The repository's result is returned unchanged in a 200 response.
                return Ok(results);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error in inserting records");
            }
        }
    }
}
