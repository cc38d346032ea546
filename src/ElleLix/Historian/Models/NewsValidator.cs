namespace ElleLix.Historian.Models
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Checks the news queries and the user settings of news.
    /// </summary>
    public static class NewsValidator
    {
        /// <summary>
        /// Characters the news store does not take in a property name.
        /// </summary>
        public static readonly List<string> UnsupportedChar = new List<string> { "$", "." };

        /// <summary>
        /// Completes the window as the GET query does (end now, start three days before the end)
        /// and fails with 400 when the start is after the end.
        /// </summary>
        public static NewsResponse ValidateDateTime(NewsQueryParameter query)
        {
            if (query.EndDateTime == default(DateTimeOffset))
            {
                query.EndDateTime = DateTimeOffset.UtcNow;
            }

            if (query.StartDateTime == default(DateTimeOffset))
            {
                query.StartDateTime = query.EndDateTime.AddDays(-3);
            }

            if (query.StartDateTime > query.EndDateTime)
            {
                return NewsHelper.GetFailureResponse("StartDateTime is greater than EndDateTime", HttpStatusCode.BadRequest);
            }

            return NewsHelper.SuccessResponse;
        }

        /// <summary>
        /// Each time zone needs a Country and a City.
        /// </summary>
        public static NewsResponse ValidateTimeZones(List<NewsTimeZone> timeZones)
        {
            for (var i = 0; i < timeZones.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(timeZones[i].Country) || string.IsNullOrWhiteSpace(timeZones[i].City))
                {
                    return NewsHelper.GetFailureResponse(string.Format("Time zone at index {0} needs a Country and a City", i), HttpStatusCode.BadRequest);
                }
            }

            return NewsHelper.SuccessResponse;
        }

        /// <summary>
        /// Each drill needs a StoryID.
        /// </summary>
        public static NewsResponse ValidateDrills(List<NewsDrill> drills)
        {
            for (var i = 0; i < drills.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(drills[i].StoryID))
                {
                    return NewsHelper.GetFailureResponse(string.Format("Drill at index {0} needs a StoryID", i), HttpStatusCode.BadRequest);
                }
            }

            return NewsHelper.SuccessResponse;
        }
    }
}
