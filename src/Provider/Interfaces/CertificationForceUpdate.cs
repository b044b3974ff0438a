/*
 * Selects no certificate, the VPN certificate or the next CA certificate for a forced update; None
 * is the default value.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public enum CertificationForceUpdate
{
    None,
    VpnCert,
    NextCaCert
}
