/*
 * Holds a disabled access path. IsAvailable reports false, and TryAuthorize always clears the
 * grant and refuses, whatever password it is given. CreateGrant builds an active pro-tier grant
 * whose expiry and subscription end both fall 86,400 seconds after the current Unix time.
 */
using System.IO;

namespace DorneVik.Licensing
{
    /// <summary>
    /// Dormant internal access path.
    /// </summary>
    public sealed class DemoAccessService
    {
        public const string PasswordFileName = "demo-password.txt";
        /// <summary>
        /// Points at the password file name inside the application's base directory.
        /// </summary>
        private readonly string _passwordPath = Path.Combine(AppContext.BaseDirectory, PasswordFileName);
        public bool IsAvailable => false;

        public bool TryAuthorize(string? password, out LicenseGrant? grant)
        {
            grant = null;
            return false;
        }

        private static LicenseGrant CreateGrant()
        {
            // Both time fields are derived from this one timestamp, so expiry is exactly one day
            // after issue.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new LicenseGrant
            {
                Issuer = "DorneVik Development Demo",
                Audience = "DorneVikWindows",
                Subject = "temporary-demo",
                Status = "active",
                Tier = "pro",
                IssuedAtUnix = now,
                ExpiresAtUnix = now + 86_400,
                SubscriptionEndUnix = now + 86_400
            };
        }
    }
}
