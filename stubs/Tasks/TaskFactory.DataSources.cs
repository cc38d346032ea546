// Stand-in for the provisioning service: the tasks that register, update and delete a tenant's data sources.
namespace ElleLix.Historian.Stubs.Tasks
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Stubs.Storage;
    using ElleLix.Historian.Tasks.DataSource;

    public sealed partial class TaskFactory
    {
        public Task<IRegisterDataSourceTask> GetRegisterDataSourceTaskAsync(IPrincipal user, DataSource dataSource)
        {
            return Task.FromResult<IRegisterDataSourceTask>(new RegisterTask(this.repositories.Resolve(user), dataSource));
        }

        public Task<IDeleteDataSourceTask> GetDeleteDataSourceTaskAsync(IPrincipal user, string key)
        {
            return Task.FromResult<IDeleteDataSourceTask>(new DeleteTask(this.repositories.Resolve(user), key));
        }

        /// <summary>
        /// Gives the tenant's source of that name that is not deleted, or null.
        /// </summary>
        private static DataSource Find(TenantStore store, string name)
        {
            return store.DataSources.FirstOrDefault(d => !d.Deleted && d.DataSourceName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registers a source with a new id and secret key in the caller's tenant; an existing
        /// name gives that source when it is to be reused, with a new key when asked.
        /// </summary>
        private sealed class RegisterTask : IRegisterDataSourceTask
        {
            private readonly TenantStore store;
            private readonly DataSource dataSource;

            public RegisterTask(TenantStore store, DataSource dataSource)
            {
                this.store = store;
                this.dataSource = dataSource;
            }

            public Task<RegisterDataSourceResult> ExecuteAsync()
            {
                if (this.store == null)
                {
                    return Failed("Tenant not found");
                }

                lock (this.store)
                {
                    var existing = Find(this.store, this.dataSource.DataSourceName);
                    if (existing != null && !this.dataSource.ReuseDataSource)
                    {
                        return Task.FromResult(new RegisterDataSourceResult { Status = RegisterDataSourceStatus.TagIndexExists, Message = "The data source is registered already." });
                    }

                    if (existing == null)
                    {
                        existing = this.dataSource;
                        existing.DataSourceId = Guid.NewGuid();
                        existing.TenantId = this.store.Tenant.TenantId;
                        this.store.DataSources.RemoveAll(d => d.DataSourceName.Equals(existing.DataSourceName, StringComparison.OrdinalIgnoreCase));
                        this.store.DataSources.Add(existing);
                    }

                    var key = this.store.SecretKey(existing, existing == this.dataSource || this.dataSource.InvalidatePreviousSecretToken);
                    return Task.FromResult(new RegisterDataSourceResult { Status = RegisterDataSourceStatus.Success, DataSource = existing, SecretKey = key });
                }
            }

            /// <summary>
            /// Sets the disabled flag and both property sets of the source; its key is renewed
            /// only when asked.
            /// </summary>
            public Task<RegisterDataSourceResult> UpdateAsync(string key, DataSource dataSource)
            {
                if (this.store == null)
                {
                    return Failed("Tenant not found");
                }

                lock (this.store)
                {
                    var existing = Find(this.store, key);
                    if (existing == null)
                    {
                        return Failed("Data source " + key + " is not registered");
                    }

                    existing.Disabled = dataSource.Disabled;
                    existing.DefaultTagExtendedProperties = dataSource.DefaultTagExtendedProperties;
                    existing.DataSourceExtendedProperties = dataSource.DataSourceExtendedProperties;
                    var secretKey = dataSource.InvalidatePreviousSecretToken ? this.store.SecretKey(existing, true) : string.Empty;
                    return Task.FromResult(new RegisterDataSourceResult { Status = RegisterDataSourceStatus.Success, DataSource = existing, SecretKey = secretKey });
                }
            }

            private static Task<RegisterDataSourceResult> Failed(string message)
            {
                return Task.FromResult(new RegisterDataSourceResult { Status = RegisterDataSourceStatus.Failure, Message = message });
            }
        }

        /// <summary>
        /// Marks the source deleted, so that it stays listed among the deleted ones, and drops
        /// its secret key.
        /// </summary>
        private sealed class DeleteTask : IDeleteDataSourceTask
        {
            private readonly TenantStore store;
            private readonly string key;

            public DeleteTask(TenantStore store, string key)
            {
                this.store = store;
                this.key = key;
            }

            public Tenant Tenant => this.store?.Tenant;

            public Task<DeleteDataSourceResult> ExecuteAsync()
            {
                lock (this.store)
                {
                    var existing = Find(this.store, this.key);
                    if (existing == null)
                    {
                        return Task.FromResult(new DeleteDataSourceResult { Status = DeleteDataSourceStatus.Failure, StatusCode = HttpStatusCode.NotFound, Message = "Data source " + this.key + " is not registered" });
                    }

                    existing.Deleted = true;
                    this.store.RemoveSecretKey(existing);
                    return Task.FromResult(new DeleteDataSourceResult { Status = DeleteDataSourceStatus.Success, StatusCode = HttpStatusCode.OK });
                }
            }
        }
    }
}
