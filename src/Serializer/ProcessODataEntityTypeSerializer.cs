namespace ElleLix.Historian.ODataV2.Serializer 
{
    using Microsoft.AspNet.OData.Formatter.Serialization;
    using Serializer;

    /// <summary>
    /// Entity type serializer for process data
    /// </summary>
    internal class ProcessODataEntityTypeSerializer : ODataResourceSerializer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessODataEntityTypeSerializer"/> class.
        /// </summary>
        /// <param name="serializerProvider">The serializer provider</param>
        public ProcessODataEntityTypeSerializer(ODataSerializerProvider serializerProvider) : base(serializerProvider)
        {
        }
    }
}
