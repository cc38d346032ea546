// Stand-in for the historian's stores: a tenant's tag relations and system parameters.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using ElleLix.Historian.Models;

    public sealed partial class TenantStore
    {
        /// <summary>
        /// Gets or sets the relations between tags that the system detector found.
        /// </summary>
        public List<SystemDetector> SystemDetectors { get; set; } = new List<SystemDetector>();

        public List<SystemParameter> SystemParameters { get; set; } = new List<SystemParameter>();
    }
}
