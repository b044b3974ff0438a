/*
 * Treats both a bad and an expired client certificate as a bad client certificate.
 */
namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    public static bool IsBadClientCertificate(this VpnErrorCode code)
        => code is VpnErrorCode.BadClientCertificate or VpnErrorCode.ClientCertificateExpired;
}
