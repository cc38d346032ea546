namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// Common part of the query bodies.
    /// </summary>
    public class BaseDataQueryParameter
    {
        /// <summary>
        /// Gets or sets the properties to return, comma separated.
        /// </summary>
        public string Select { get; set; }
    }
}
