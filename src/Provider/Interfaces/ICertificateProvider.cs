/*
 * Exposes a single read-write CertificationForceUpdate setting to its consumers.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICertificateProvider
{
    CertificationForceUpdate CertificationForceUpdate { get; set; }
}
