namespace ElleLix.Historian.ContentCommon
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using ElleLix.Historian.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Characters that content names and keywords may not hold.
    /// </summary>
    public static class ContentConstant
    {
        public static readonly List<string> UnsupportedContentNameChar = new List<string> { "\\", "/", ":", "*", "?", "\"", "<", ">", "|" };

        /// <summary>
        /// The last entry is the space, which messages call "Whitespace".
        /// </summary>
        public static readonly List<string> UnsupportedKeywordChar = new List<string> { "\\", "/", ":", "*", "?", "\"", "<", ">", "|", ",", ";", " " };
    }

    /// <summary>
    /// A layout to check, with what it is checked against.
    /// </summary>
    public class ValidationRequest
    {
        public ValidationRequest(bool isOnPremise, int contentType, string chartType, List<string> layoutInfo)
        {
            this.IsOnPremise = isOnPremise;
            this.ContentType = contentType;
            this.ChartType = chartType;
            this.LayoutInfo = layoutInfo;
        }

        public bool IsOnPremise { get; }

        public int ContentType { get; }

        public string ChartType { get; }

        /// <summary>
        /// Gets or sets the layout; the validator leaves it in its stored form.
        /// </summary>
        public List<string> LayoutInfo { get; set; }
    }

    /// <summary>
    /// Outcome of a layout check: 200, or the failure's status and message.
    /// </summary>
    public class ValidationResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Gives the layout validator of a product, or null for a content without a product. The
    /// products share one layout format.
    /// </summary>
    public class LayoutValidatorFactory
    {
        public LayoutValidator GetLayoutValidator(string productName)
        {
            return string.IsNullOrWhiteSpace(productName) ? null : new LayoutValidator();
        }
    }

    /// <summary>
    /// Checks a layout: a known content type, a chart type for charts, and each part a JSON
    /// object, which is stored in its compact form.
    /// </summary>
    public class LayoutValidator
    {
        public ValidationResponse ValidateLayout(ValidationRequest request)
        {
            if (!Enum.IsDefined(typeof(ContentType), request.ContentType))
            {
                return Fail("Invalid ContentType '" + request.ContentType + "'");
            }

            if (request.ContentType == (int)ContentType.Chart && string.IsNullOrWhiteSpace(request.ChartType))
            {
                return Fail("Chart content should have valid ChartType");
            }

            var parts = new List<string>();
            for (var i = 0; i < request.LayoutInfo.Count; i++)
            {
                JObject part;
                try
                {
                    part = JObject.Parse(request.LayoutInfo[i] ?? string.Empty);
                }
                catch (JsonReaderException)
                {
                    return Fail("LayoutInfo part " + i + " is not a JSON object");
                }

                parts.Add(part.ToString(Formatting.None));
            }

            request.LayoutInfo = parts;
            return new ValidationResponse { StatusCode = HttpStatusCode.OK };
        }

        private static ValidationResponse Fail(string message)
        {
            return new ValidationResponse { StatusCode = HttpStatusCode.BadRequest, ErrorMessage = message };
        }
    }
}
