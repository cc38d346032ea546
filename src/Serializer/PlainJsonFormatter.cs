using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace ElleLix.Historian.ODataV2.Serializer
{
    /// <summary>
    /// Reads and writes plain JSON with Json.NET. The OData formatters go first and take the
    /// model's types; this one takes the rest, such as the POST parameter classes and the lists of
    /// validation errors, which are not in the model. A body that does not parse reads as null.
    /// </summary>
    public class PlainJsonFormatter : BufferedMediaTypeFormatter
    {
        public PlainJsonFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
        }

        public override bool CanReadType(Type type)
        {
            return true;
        }

        public override bool CanWriteType(Type type)
        {
            return true;
        }

        public override object ReadFromStream(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            using (var reader = new StreamReader(readStream))
            {
                try
                {
                    return JsonConvert.DeserializeObject(reader.ReadToEnd(), type);
                }
                catch (JsonException e) when (formatterLogger != null)
                {
                    formatterLogger.LogError(string.Empty, e);
                    return null;
                }
            }
        }

        public override void WriteToStream(Type type, object value, Stream writeStream, HttpContent content)
        {
            using (var writer = new StreamWriter(writeStream, new UTF8Encoding(false), 1024, true))
            {
                writer.Write(JsonConvert.SerializeObject(value));
            }
        }
    }
}
