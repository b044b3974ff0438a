using System.Collections.Generic;

namespace Shared.Cryptography;

public static class LicensePublicKeys
{
    /// <summary>
    /// No test key ships, so only the production key can verify a Verified DNS Names JWT.
    /// </summary>
    public static readonly IReadOnlyList<string> LicenseTestPublicKeys = [];
}
