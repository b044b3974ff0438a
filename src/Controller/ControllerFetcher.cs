/*
 * Wraps an injected REST fetcher to talk to a controller's HTTP API. Each call builds a
 * "VERB:path" location, serializes a request contract and maps the response into client types.
 * Calls that need authorization turn a ClaimsToken, and sometimes a DeviceClaimsToken, into a
 * Base64 JSON bearer header. Every authentication response goes through one routine that drops
 * device-script work unless a signed list of DNS names vouches for the configured hostname. The
 * instance keeps that hostname and a flag that, once the POST form of OTP initialization is
 * refused, sends later OTP initializations straight to the GET form. A small extension at the end
 * turns an OTP initialization response into a seed object chosen by its Type string.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Communication.Rpc.Fetcher.Factory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds one fetcher and one controller hostname for its whole lifetime. Public methods call
    /// the fetcher directly with no locking of their own.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Supplied by the caller but disposed by Dispose, so this instance takes over its
        /// lifetime.
        /// </summary>
        private IRestFetcher fetcher;
        /// <summary>
        /// Compared against verified DNS names, both as plain text and as a SHA-256 hash, before
        /// any device scripts from an authentication response are kept.
        /// </summary>
        private string hostname;

        /// <summary>
        /// Paths are prefixed with "GET:" or "POST:" where they are used. Entries with {0} or {1}
        /// are string.Format templates.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The GET form carries the provider id in the query string. The POST form below sends it
        /// in the body together with the user's password.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the log id and {1} the controller hostname, both filled in by UploadLogsAsync.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// Becomes true the first time a POST to the OTP initialize path throws
        /// HttpNotAllowedException. Nothing resets it, so this instance uses the GET form from then
        /// on.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            this.fetcher = fetcher;
            this.hostname = hostname;
        }

        public void Connect()
        {
            fetcher.Connect();
        }

        public void Dispose()
        {
            fetcher?.Dispose();
        }

        /// <summary>
        /// claimsToken must not be null because its Token is read unconditionally. The device
        /// claims token is added as UntrustedClaimsToken only when one is given.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract authTokenContract;
            if (deviceClaimsToken != null)
            {
                authTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                authTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                };
            }

            var header = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(authTokenContract)
            };
            // Only the header length is logged, not its content.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// Serializes the contract to UTF-8 JSON, Base64-encodes it and prefixes "Bearer ". For
        /// example, 30 bytes of JSON become 40 Base64 characters, so the header value is 47
        /// characters long.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(jsonBytes);
        }

        /// <summary>
        /// location has the form "VERB:path". Only HttpNotAcceptableException is translated here;
        /// every other exception from the fetcher reaches the caller unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0)
            where TOut : class, new()
        {
            try
            {
                return fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (Shared.Http.Exceptions.HttpNotAcceptableException httpEx)
            {
                // Parses the error body before rethrowing, so callers see the controller's error
                // contract, with the original exception kept as the inner one.
                var errorContract = NotAcceptableRestErrorContract.FromBody(httpEx.Body);
                throw new Exceptions.ControllerApiVersionIncompatibleException(httpEx.Message, httpEx, errorContract);
            }
        }

        public void ResetConnection()
        {
            fetcher.ResetConnection();
        }

        /// <summary>
        /// <para>
        /// Verifies and parses a Verified DNS Names JWT. This method attempts to verify the JWT using a series of public keys.
        /// First, it attempts verification with the licensing restAPI's public key. If that fails due to cryptographic issues,
        /// it then tries with a set of test keys.
        /// </para>
        /// <para>
        /// A JWT that is not in a valid format is logged and ignored.
        /// </para>
        /// </summary>
        /// <param name="jwt">The JWT to verify and parse.</param>
        /// <returns>
        /// A tuple containing the parsed <see cref="VerifiedDnsNamesContract"/> and a boolean indicating whether
        /// the JWT was verified with a production key or a test key. If verification fails, the contract will be null.
        /// </returns>
        private static (VerifiedDnsNamesContract Contract, bool UsedTestKey) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            // The outer try also covers the test-key loop inside the inner catch, so a
            // FormatException from any parse attempt ends here and returns a null contract.
            try
            {
                try
                {
                    // First attempt uses the embedded PEM key. Success returns UsedTestKey =
                    // false.
                    var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----");
                    return (contract, false);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {ex.Message}. Will try with the test keys.");

                    // Tries each test key in order, and the first that verifies wins. Only
                    // CryptographicException moves on to the next key.
                    foreach (var testKey in LicensePublicKeys.LicenseTestPublicKeys)
                    {
                        try
                        {
                            var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, testKey);
                            return (contract, true);
                        }
                        catch (System.Security.Cryptography.CryptographicException)
                        {
                            //try next key
                        }
                    }

                    // Falls through to the final return, so the caller gets a null contract.
                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {ex.Message}. Ignoring it.");
                }
            }
            catch (FormatException ex)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {ex.Message}. Ignoring it.");
            }

            // A null contract tells the caller the JWT was rejected. UsedTestKey is meaningless in
            // that case.
            return (null, false);
        }

        /// <summary>
        /// Checks whether a given VerifiedDnsNamesContract contains a DNS name equal to the Controller Hostname.
        /// </summary>
        /// <param name="verifiedDnsNamesJwts">The list of Verified DNS Names JWTs to attest the Controller Hostname.</param>
        /// <returns>True if a DNS name equal to the Controller Hostname is present, false otherwise.</returns>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Computed once and reused for every JWT. Either the plain hostname or its hash
            // appearing in a token is enough.
            var controllerNameHash = Crypto.ComputeSha256Hash(hostname);

            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {hostname}, Hash: {controllerNameHash}");
            // JWTs are checked in order, and the first one that passes all checks returns true.
            // Unverifiable, expired or over-long test tokens are skipped rather than failing the
            // whole list.
            foreach (var jwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNamesContract, usedTestKey) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
                if (verifiedDnsNamesContract != null)
                {
                    Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                          $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");
                    // Expiration is compared with the current UTC time, so a token is valid up to
                    // that exact moment.
                    if (verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
                    {
                        Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                        continue;
                    }

                    // Test-key tokens are accepted only when at most 7 days of validity remain.
                    // For example, an expiration 10 days away gives TotalDays 10 > 7 and is
                    // skipped, while one 3 days away goes on to the name checks.
                    if (usedTestKey)
                    {
                        var expirationDate = verifiedDnsNamesContract.Expiration - DateTime.UtcNow;
                        if (expirationDate.TotalDays > 7)
                        {
                            Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                            continue;
                        }
                    }
                    // Exact-name match via Contains on the Names collection.
                    if (verifiedDnsNamesContract.Names.Contains(hostname))
                    {
                        return true;
                    }

                    // The hash list lets a token vouch for the hostname without listing it in
                    // plain text.
                    if (verifiedDnsNamesContract.Hashes.Contains(controllerNameHash))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// POSTs the contract, parses the returned claims token and, when device scripts are
        /// offered, keeps them only if the verified DNS names vouch for this controller's hostname.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
            AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var responseContract = Request<AuthenticationResponseContract, TContract>($"POST:{location}",
                authenticationContract, authorizationHeader, extraTimeout);

            var claimsToken = TokenParser.ParseClaimsToken(responseContract.ClaimsToken);
            var onDemandClaims = responseContract.OnDemandClaims;
            var deviceScriptChecksums = responseContract.DeviceScriptChecksums;

            // The check runs only when checksums are present. If no checksums arrive, the
            // on-demand claims pass through unfiltered even without verified DNS names.
            if (deviceScriptChecksums.Count > 0)
            {

                if (responseContract.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // runScript claims and script checksums are cleared together, so neither the
                    // claim nor the script data survives for later use.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>(); // Empty the script checksums if we don't have a verified DNS names contract.
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(responseContract.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>(); // Empty the script checksums if we don't have a verified DNS names contract.
                }
            }

            // All other response fields are copied through as received.
            var authenticationData = new AuthenticationData
            (
                claimsToken,
                onDemandClaims,
                deviceScriptChecksums,
                responseContract.OnBoardingCookie,
                responseContract.DnsServers,
                responseContract.DnsSearchDomains,
                responseContract.BlockLocalDnsRequests,
                responseContract.EnforceWindowsNetworkProfileAsDomain,
                responseContract.PasswordWarning,
                responseContract.InactivityTimeoutMinutes,
                responseContract.NetworkInactivityTimeoutEnabled
            );

            return authenticationData;
        }

        /// <summary>
        /// Once the flag is set, the POST attempt is skipped entirely. The GET fallback does not
        /// send the password.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController) return OldInitializeOtpSeed(claimsToken, providerId);
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);
            try
            {
                return Request<OtpInitializationResponseContract, object>(
                        $"POST:{UriInitializeOtpSeedPost}", new OtpInitializeRequestContract
                        {
                            UserPassword = password,
                            ProviderId = providerId.ToString(),
                        }, header)
                    .ToSeed();
            }
            catch (Http.Exceptions.HttpNotAllowedException)
            {
                // Set before falling back so every later call on this instance skips the refused
                // POST.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// Sends no body. The provider Guid is placed in the query through string.Format.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);
            return Request<OtpInitializationResponseContract, object>(
                    $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null, header)
                .ToSeed();
        }

        /// <summary>
        /// claimsToken is optional. When it is null, the request goes out with no Authorization
        /// header. The on-boarding cookie is copied onto the contract before sending.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");

            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            // Goes through the shared routine, so device scripts may be stripped from the result.
            return RequestAuthenticationResponse(contract, header, UriAuthentication);
        }

        /// <summary>
        /// Sends a GET with no body, authorized by the current token. Only the new claims token is
        /// returned, and all other response fields are ignored.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var header = CreateAuthorizationHeader(claimsToken);
            var responseContract = Request<AuthenticationResponseContract, AuthTokenContract>(
                $"GET:{UriAuthenticationRefresh}", null, header);

            return TokenParser.ParseClaimsToken(responseContract.ClaimsToken);
        }

        /// <summary>
        /// Sends both the claims token and the device claims token in one header. The extra timeout
        /// is passed to the fetcher, which decides how it is applied.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            const int extraTimeout = 5;

            try
            {
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);

                var contract = Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null, header, extraTimeout);
                return TokenParser.ParseAuthorizationData(contract);
            }
            catch (ArgumentNullException)
            {
                // Logs the device claims token for diagnosis and rethrows the same exception.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Unauthenticated POST: the contract built from the identity provider and device info is
        /// the only credential sent.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var contract = provider.CreateAuthenticationContract(deviceInfo);

            return Request<OtpInitializationResponseContract, LoginContract>(
                    $"POST:{UriInitializeOnBoardingOtpSeed}", contract, null)
                .ToSeed();
        }

        /// <summary>
        /// Attaches the OTP and the RADIUS state from the earlier challenge. A header is added only
        /// when a claims token is present.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(contract, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// Chooses the contract type from the request information and returns only the claims token
        /// from the authentication response.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);

            OtpContract contract;
            // A non-empty State marks a RADIUS challenge reply, which must echo that state back.
            // Otherwise a plain OtpContract is sent.
            if (!string.IsNullOrEmpty(info.State))
            {
                //Radius authentication
                contract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State,
                };
            }
            else
            {
                //Fido or other
                contract = new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }

            // info.Timeout is passed as the extra timeout. Script and DNS data in the result are
            // dropped, since only the claims token is returned.
            var authenticationData = RequestAuthenticationResponse(contract, header, UriOtpAuthentication, info.Timeout);

            return authenticationData.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, Logic.Components.UserAction.Types.EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);
            // An empty provider Guid is sent as null rather than as a zero Guid string.
            var contract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty
                    ? info.RemedyProperties.ProviderId.ToString()
                    : null //null to keep "chose first type" behaviour
            };
            var authenticationData = RequestAuthenticationResponse(contract, header, UriEnterPassword);

            return authenticationData.ClaimsToken;
        }

        /// <summary>
        /// Sends the public key for signing and returns the signed certificate, or null when the
        /// response contract is null.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var requestContract = new PublicKeyContract { PublicKey = publicKey };
            var responseContract = Request<CertificateContract, PublicKeyContract>(
                $"POST:{UriSignCertificate}", requestContract, authorizationHeader);

            return responseContract?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // Sent without an Authorization header.
            var responseContract = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);
            return responseContract?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var responseContract = Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, authorizationHeader);
            return responseContract?.Certificate;
        }

        /// <summary>
        /// The name is escaped into the path. A 404 becomes null; other failures propagate.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
            }
            catch (Http.Exceptions.HttpNotFoundException)
            {
                // Provider not found.
                return null;
            }
        }

        /// <summary>
        /// Unlike GetProviderByName, an IOException also yields null here.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is Http.Exceptions.HttpNotFoundException || e is IOException)
            {
                return null;
            }
        }
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // Each name is URL-encoded and joined with "&name=". For example, ["a b","c"] gives
            // "a+b&name=c", producing the query "?name=a+b&name=c". An empty sequence gives
            // "?name=".
            var scriptNames = string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode));


            // Fetch takes responsability for the proper response handling.
            // We don't need to check for null.
            var responseContract = Request<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name={scriptNames}", null, authorizationHeader);

            return responseContract.Data;
        }

        /// <summary>
        /// Uses the fetcher's UploadAsync directly instead of Request, so
        /// HttpNotAcceptableException is not translated into the version-incompatibility exception
        /// here.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");
            var header = CreateAuthorizationHeader(claimsToken);

            var location = string.Format(UriUploadLogs, id, controllerHostname);
            await fetcher.UploadAsync(location, filePath, header).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            // The response body is ignored; only exceptions signal failure.
            Request<object, object>($"POST:{UriLogout}", null, header);
        }

    }

    /// <summary>
    /// Maps the Type string of an OTP initialization response to the matching seed class.
    /// </summary>
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(
                        otpInitializationResponseContract.Secret,
                        otpInitializationResponseContract.Barcode,
                        otpInitializationResponseContract.OtpAuthUrl,
                        otpInitializationResponseContract.InputType);

                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    return new RadiusChallenge(
                        otpInitializationResponseContract.ResponseMessage,
                        otpInitializationResponseContract.State,
                        otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);

                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(
                        otpInitializationResponseContract.SendPassword,
                        otpInitializationResponseContract.Timeout);

                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(
                        otpInitializationResponseContract.Challenge,
                        otpInitializationResponseContract.IsRegistrationFlow);

                // Any other Type, including null, is treated as an already-initialized seed. Only
                // InputType is kept.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
