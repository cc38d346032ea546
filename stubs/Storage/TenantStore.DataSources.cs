// Stand-in for the provisioning service's key store: the secret keys of a tenant's data sources.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using ElleLix.Historian.Models;

    public sealed partial class TenantStore
    {
        private readonly Dictionary<string, string> secretKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gives the source's secret key: a new one when asked or when it has none.
        /// </summary>
        public string SecretKey(DataSource source, bool renew)
        {
            if (renew || !this.secretKeys.TryGetValue(source.DataSourceName, out var key))
            {
                var bytes = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }

                key = this.secretKeys[source.DataSourceName] = Convert.ToBase64String(bytes);
            }

            return key;
        }

        public void RemoveSecretKey(DataSource source)
        {
            this.secretKeys.Remove(source.DataSourceName);
        }

        /// <summary>
        /// The sources of the data file belong to the tenant they are listed under.
        /// </summary>
        partial void DataSourcesLoaded()
        {
            foreach (var source in this.DataSources)
            {
                source.TenantId = source.TenantId ?? this.Tenant?.TenantId;
            }
        }
    }
}
