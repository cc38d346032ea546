// Stand-in for the identity provider (and, on premise, Windows authentication).
namespace ElleLix.Historian.Stubs
{
    using System.Linq;
    using System.Net;
    using System.Security.Claims;
    using System.Security.Principal;
    using ElleLix.Historian.Stubs.Storage;

    /// <summary>
    /// Signs the caller in: "Authorization: Bearer TOKEN" names a user of the data file. On
    /// premise the caller is the account the host runs as.
    /// </summary>
    public sealed class SignIn
    {
        /// <summary>
        /// The claim that names the caller's tenant.
        /// </summary>
        public const string TenantClaim = "tenant";

        private readonly DataFile data;
        private readonly bool onPremise;

        public SignIn(DataFile data, bool onPremise)
        {
            this.data = data;
            this.onPremise = onPremise;
        }

        /// <summary>
        /// Gives the caller, or null when the request names no known user.
        /// </summary>
        public IPrincipal Authenticate(HttpListenerRequest request)
        {
            if (this.onPremise)
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent());
            }

            var header = request.Headers["Authorization"];
            const string scheme = "Bearer ";
            if (header == null || !header.StartsWith(scheme, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var token = header.Substring(scheme.Length).Trim();
            foreach (var tenant in this.data.Tenants)
            {
                var user = tenant.Users.FirstOrDefault(u => u.Token == token);
                if (user != null)
                {
                    var identity = new ClaimsIdentity("Bearer", ClaimTypes.Name, ClaimTypes.Role);
                    identity.AddClaim(new Claim(ClaimTypes.Name, user.Name));
                    identity.AddClaims(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
                    identity.AddClaim(new Claim("identitytype", user.IdentityType ?? "user"));
                    identity.AddClaim(new Claim(TenantClaim, tenant.Tenant.TenantId));
                    return new ClaimsPrincipal(identity);
                }
            }

            return null;
        }
    }
}
