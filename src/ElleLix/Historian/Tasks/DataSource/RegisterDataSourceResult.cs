namespace ElleLix.Historian.Tasks.DataSource
{
    using DataSourceModel = ElleLix.Historian.Models.DataSource;

    /// <summary>
    /// The outcome of registering or updating a data source.
    /// </summary>
    public class RegisterDataSourceResult
    {
        public RegisterDataSourceStatus Status { get; set; }

        public string Message { get; set; }

        public DataSourceModel DataSource { get; set; }

        /// <summary>
        /// Gets or sets the key the source signs its data with; empty when none was issued.
        /// </summary>
        public string SecretKey { get; set; }
    }

    public enum RegisterDataSourceStatus
    {
        Success,

        /// <summary>
        /// The name is registered already and is not to be reused.
        /// </summary>
        TagIndexExists,

        Failure
    }
}
