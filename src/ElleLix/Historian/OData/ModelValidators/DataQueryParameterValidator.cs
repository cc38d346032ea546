namespace ElleLix.Historian.OData.ModelValidators
{
    /// <summary>
    /// Checks the bodies of process value and summary queries.
    /// </summary>
    public class DataQueryParameterValidator
    {
        /// <summary>
        /// The most tags one request may name.
        /// </summary>
        public const int MaxTagsAllowedInQueries = 100;
    }
}
