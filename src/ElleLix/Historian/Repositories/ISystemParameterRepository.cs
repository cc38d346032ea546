namespace ElleLix.Historian.Repositories
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;

    /// <summary>
    /// The historian's system parameters.
    /// </summary>
    public interface ISystemParameterRepository
    {
        /// <summary>
        /// Gets the parameters that an OData filter picks, after the name of the skip token.
        /// </summary>
        IEnumerable<SystemParameter> GetAll(string filter, string skipToken);

        /// <summary>
        /// Gets the parameter of that name, or null.
        /// </summary>
        Task<SystemParameter> GetSystemParameterByNameAsync(string name);
    }
}
