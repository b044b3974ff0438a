/*
 * Holds a settable CertificationForceUpdate value, None by default, which VpnDriverLogic receives
 * through this provider.
 */
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    public CertificationForceUpdate CertificationForceUpdate { get; set; }
}
