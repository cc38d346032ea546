// Stand-in for the historian's stores: the JSON data file they are loaded from.
namespace ElleLix.Historian.Stubs.Storage
{
    using System.Collections.Generic;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// The tenants with their users and data.
    /// </summary>
    public sealed class DataFile
    {
        public List<TenantStore> Tenants { get; set; } = new List<TenantStore>();

        public static DataFile Load(string path)
        {
            return JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// A user who can sign in with a token.
    /// </summary>
    public sealed class User
    {
        public string Token { get; set; }

        public string Name { get; set; }

        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the kind of identity; "si" is an API key.
        /// </summary>
        public string IdentityType { get; set; }
    }
}
