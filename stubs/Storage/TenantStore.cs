// Stand-in for the historian's stores: one tenant's data, in memory.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using ElleLix.Historian.Models;

    /// <summary>
    /// One tenant's users and data. Repositories lock it while they read or change it.
    /// </summary>
    public sealed partial class TenantStore
    {
        public Tenant Tenant { get; set; }

        public List<User> Users { get; set; } = new List<User>();

        /// <summary>
        /// Gets or sets the current version of each tag.
        /// </summary>
        public List<Tag> Tags { get; set; } = new List<Tag>();

        /// <summary>
        /// Gets or sets the earlier versions of the tags.
        /// </summary>
        public List<Tag> TagHistory { get; set; } = new List<Tag>();

        /// <summary>
        /// Gets or sets the stored samples of each tag, by FQN.
        /// </summary>
        public Dictionary<string, List<ProcessValue>> Samples { get; set; } = new Dictionary<string, List<ProcessValue>>();

        public List<DataSource> DataSources { get; set; } = new List<DataSource>();

        /// <summary>
        /// Lets each part of the store complete what the data file leaves out.
        /// </summary>
        [OnDeserialized]
        private void OnLoaded(StreamingContext context)
        {
            this.DataSourcesLoaded();
            this.CommentsLoaded();
        }

        partial void DataSourcesLoaded();

        partial void CommentsLoaded();
    }
}
