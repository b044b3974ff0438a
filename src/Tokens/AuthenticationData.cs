/*
 * An immutable record of sign-in results, though its lists can still be changed. It matches
 * AuthenticationResponseContract field for field, except that the token is a ClaimsToken object
 * and VerifiedDnsNamesJwts is absent.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

public record AuthenticationData(
    ClaimsToken                       ClaimsToken,
    List<OnDemandClaimContract>       OnDemandClaims,
    List<DeviceScriptChecksumContract> DeviceScriptChecksums,
    string                            OnBoardingCookie,
    List<string>                      DnsServers,
    List<string>                      DnsSearchDomains,
    bool                              BlockLocalDnsRequests,
    bool                              EnforceWindowsNetworkProfileAsDomain,
    string                            PasswordWarning,
    int?                              InactivityTimeoutMinutes,
    bool                              NetworkInactivityTimeoutEnabled);
