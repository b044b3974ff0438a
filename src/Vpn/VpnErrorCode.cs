namespace Shared.Vpn;

/// <summary>
/// The driver's error codes, sent as the JSON-RPC error code of a refused request and in on-error.
/// </summary>
public enum VpnErrorCode
{
    Unknown                  = 1,
    InvalidSiteConfig        = 2,
    BadClientCertificate     = 3,
    ClientCertificateExpired = 4
}
