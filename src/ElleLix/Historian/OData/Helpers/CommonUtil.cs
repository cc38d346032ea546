namespace ElleLix.Historian.OData.Helpers
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using ElleLix.Tracing;
    using Microsoft.OData;
    using Newtonsoft.Json;

    /// <summary>
    /// Turns failures into HTTP answers.
    /// </summary>
    public static class CommonUtil
    {
        /// <summary>
        /// Logs the failure and gives the exception to throw: an HttpResponseException as it
        /// is, a bad input as 400 with its message, anything else as 500 with the given message.
        /// </summary>
        public static Exception CommonExceptionHandler(this Exception exception, string message)
        {
            if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                exception = aggregate.InnerException;
            }

            if (exception is HttpResponseException)
            {
                return exception;
            }

            ElleLixEventSource.Log.Error(message, exception.ToString());
            if (exception is ArgumentException || exception is FormatException || exception is ODataException || exception is JsonException)
            {
                return new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(exception.Message) });
            }

            return new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(message) });
        }
    }
}
