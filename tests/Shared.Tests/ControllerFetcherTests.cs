/*
 * Runs ControllerFetcher against a fresh ControllerStub on a free loopback port for each test, and
 * checks what the fetcher makes of the stub's answers. The checks cover sign-in, refresh, logout,
 * OTP seeds and checks, on-boarding, authorization, certificates, providers, scripts, log upload
 * and the API-version refusal. The stub keeps state per instance: its issued tokens, RADIUS
 * states, CA keys and uploaded logs. Some tests steer it through its flags (IssueVerifiedDnsNames,
 * OldController, MinimumApiVersion), and one clears its request log to see which HTTP calls the
 * fetcher made. xUnit builds a new instance of this class per test and disposes it afterwards, so
 * no state carries over between tests.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Stubs.Controller;
using Xunit;

namespace Shared.Tests;

/// <summary>
/// Each test gets its own stub and fetcher from the constructor and loses both in Dispose, so flags
/// changed by one test never leak into another.
/// </summary>
public sealed class ControllerFetcherTests : IDisposable
{
    private static readonly DeviceInfo Device = new() { Id = "device-1", Hostname = "laptop" };

    private readonly ControllerStub    _controller = new();
    private readonly ControllerFetcher _fetcher;

    public ControllerFetcherTests()
    {
        // The fetcher must be connected before any request, which is why Connect runs here and not
        // in each test.
        _fetcher = new ControllerFetcher(new RestFetcher(_controller.Url), "127.0.0.1");
        _fetcher.Connect();
    }

    public void Dispose()
    {
        _fetcher.Dispose();
        _controller.Dispose();
    }

    /// <summary>
    /// Signs in as alice, whose password in the stub is "secret"; any other password makes the
    /// stub's CheckLogin answer 401.
    /// </summary>
    private static IdentityProvider Provider(string name, string password = "secret") => new(name, "alice", password);

    /// <summary>
    /// Single throws unless exactly one stub provider has the name, so a misspelt name fails the
    /// test at once.
    /// </summary>
    private static Guid ProviderId(string name) => ControllerStub.Providers.Single(p => p.Name == name).Id;

    private ClaimsToken SignIn() => _fetcher.GetClaimsToken(Provider("Local"), Device, null, null).ClaimsToken;

    [Fact]
    public void SignInGivesAClaimsTokenAndRefusesAWrongPassword()
    {
        // The stub issues claims tokens unsigned, as "header.payload." with an empty signature
        // part. Split('.') still gives three parts: header, payload and the empty string.
        Assert.Equal(3, SignIn().Token.Split('.').Length);
        // The stub refuses the wrong password with status 401. The test expects that status to
        // surface on HttpException.StatusCode.
        var refused = Assert.Throws<HttpException>(() => _fetcher.GetClaimsToken(Provider("Local", "wrong"), Device, null, null));
        Assert.Equal(401, refused.StatusCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ScriptsAreDroppedUnlessAVerifiedDnsNamesJwtVouchesForTheHost(bool issueJwt)
    {
        // Both cases expect the same result. With true, the stub signs the JWT with its own
        // _dnsNamesKey, made at construction and never exported. With false, it sends no JWT at
        // all.
        _controller.IssueVerifiedDnsNames = issueJwt;
        var data = _fetcher.GetClaimsToken(Provider("Local"), Device, null, null);
        // The stub always sends two on-demand claims, runScript (check.sh) and notify; only notify
        // is expected to survive.
        Assert.Equal(["notify"], data.OnDemandClaims.Select(claim => claim.Command));
        Assert.Empty(data.DeviceScriptChecksums);
        Assert.Equal(30, data.InactivityTimeoutMinutes);
    }

    [Fact]
    public void AJwtParsesOnlyWhenItsSignatureVerifiesWithTheKey()
    {
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        // A hand-built token whose header is only {"alg":"RS256"}. Its exp is Unix seconds, which
        // the assertion below expects to read as 2100-01-01 00:00 UTC.
        var signed = $"{Base64Url.EncodeToString("{\"alg\":\"RS256\"}"u8)}.{Base64Url.EncodeToString("{\"exp\":4102444800,\"names\":[\"vpn.test\"]}"u8)}";
        // The signature covers the ASCII bytes of "header.payload" with SHA-256 and PKCS#1
        // padding, the same scheme as the stub's Jwt.
        var jwt = $"{signed}.{Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";

        var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, key.ExportSubjectPublicKeyInfoPem());
        Assert.Equal(["vpn.test"], contract.Names);
        Assert.Equal(new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc), contract.Expiration);
        // The same token checked with an unrelated public key is expected to throw
        // CryptographicException rather than return a contract.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, otherKey.ExportSubjectPublicKeyInfoPem()));
        // Without its third, signature part the token is expected to be rejected as malformed with
        // FormatException.
        Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(signed, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void RefreshGivesANewUsableToken()
    {
        // The stub records every token it issues, so refreshing the refreshed token proves the new
        // token is usable and not just well formed.
        var refreshed = _fetcher.RefreshClaimsToken(SignIn());
        Assert.NotNull(_fetcher.RefreshClaimsToken(refreshed));
    }

    [Fact]
    public void LogoutMakesTheTokenUnusable()
    {
        var token = SignIn();
        _fetcher.Logout(token);
        // Logout removes the token from the stub's _tokens. A later refresh with it then gets the
        // stub's 401 "Unknown claims token".
        Assert.Equal(401, Assert.Throws<HttpException>(() => _fetcher.RefreshClaimsToken(token)).StatusCode);
    }

    /// <summary>
    /// Each row maps a stub provider's SeedType to the seed class expected: Secret to SecretOtp,
    /// RadiusChallenge, Push, Fido2 to FIDO2Otp. Enrolled has no SeedType, so the stub answers with
    /// only inputType, which is expected to become NoSeed.
    /// </summary>
    [Theory]
    [InlineData("Local", typeof(SecretOtp))]
    [InlineData("Radius", typeof(RadiusChallenge))]
    [InlineData("Push", typeof(PushOtp))]
    [InlineData("Fido", typeof(FIDO2Otp))]
    [InlineData("Enrolled", typeof(NoSeed))]
    public void OtpSeedInitializationGivesTheProvidersSeedType(string provider, Type seedType)
        => Assert.IsType(seedType, _fetcher.InitializeOtpSeed(SignIn(), ProviderId(provider), "secret"));

    [Fact]
    public void OtpSeedInitializationFallsBackToGetOnAnOlderControllerAndStaysThere()
    {
        var token = SignIn();
        // With OldController set, the stub answers the POST with 405. A SecretOtp still coming
        // back means the fetcher retried with GET.
        _controller.OldController = true;
        Assert.IsType<SecretOtp>(_fetcher.InitializeOtpSeed(token, ProviderId("Local"), "secret"));
        _controller.OldController = false;
        // Clearing the log before the second call isolates its requests. Exactly one GET, with
        // OldController already off, shows the fetcher kept using GET and did not try POST again.
        _controller.Requests.Clear();
        Assert.IsType<SecretOtp>(_fetcher.InitializeOtpSeed(token, ProviderId("Local"), "secret"));
        Assert.Equal(["GET /authentication/otp/initialize/"], _controller.Requests);
    }

    [Fact]
    public void OtpAuthenticationChecksTheOtp()
    {
        var token = SignIn();
        // 123456 is alice's OTP in the stub. Local's seed type is Secret, so the stub checks no
        // RADIUS state here.
        var info = new OtpRequestInformation { Otp = "123456", RemedyProperties = new() { ProviderId = ProviderId("Local") } };
        Assert.NotNull(_fetcher.GetOtpAuthenticationClaimsToken(token, info));
        info.Otp = "000000";
        Assert.Throws<HttpException>(() => _fetcher.GetOtpAuthenticationClaimsToken(token, info));
    }

    [Fact]
    public void RadiusOtpAuthenticationSendsTheChallengesState()
    {
        var token = SignIn();
        // Initializing the Radius seed makes the stub store a fresh state for alice. CheckOtp
        // accepts only that state and removes it, so each challenge serves one authentication.
        var challenge = Assert.IsType<RadiusChallenge>(_fetcher.InitializeOtpSeed(token, ProviderId("Radius"), "secret"));
        var info = new OtpRequestInformation
        {
            Otp = "123456", State = challenge.State, Timeout = challenge.Timeout,
            RemedyProperties = new() { ProviderId = ProviderId("Radius") }
        };
        Assert.NotNull(_fetcher.GetOtpAuthenticationClaimsToken(token, info));
    }

    [Fact]
    public void OnBoardingInitializesASeedAndSignsInWithTheOtp()
    {
        Assert.IsType<SecretOtp>(_fetcher.InitializeOnBoardingOtpSeed(Provider("Local"), Device));
        // The stub's on-boarding sign-in always sets onBoardingCookie to a new GUID, so a null
        // cookie means the fetcher lost it while reading the answer.
        var data = _fetcher.OnBoardWithOtp(Provider("Local"), null, Device, "123456", null, 0);
        Assert.NotNull(data.OnBoardingCookie);
        Assert.Throws<HttpException>(() => _fetcher.OnBoardWithOtp(Provider("Local"), null, Device, "000000", null, 0));
    }

    [Fact]
    public void EnterPasswordSignsInWithThePassword()
    {
        // The stub compares this password with alice's stored one ("secret") before signing in
        // again.
        var info = new EnterPasswordInfo { RemedyProperties = new(), Password = "secret" };
        Assert.NotNull(_fetcher.GetEnterPasswordClaimsToken(SignIn(), info));
    }

    [Fact]
    public void AuthorizationCarriesTheDeviceClaims()
    {
        // The stub decodes the payload segment of the untrusted claims token and returns it as
        // "device" next to "sub". The device claims given here are expected to come back under
        // data.Claims["device"].
        var data = _fetcher.Authorize(SignIn(), new DeviceClaimsToken { ["os"] = "linux" });
        Assert.Equal("alice", data.Claims["sub"].GetString());
        Assert.Equal("linux", data.Claims["device"].GetProperty("os").GetString());
    }

    [Fact]
    public void TheSignedVpnCertificateVerifiesAgainstTheCa()
    {
        var token = SignIn();
        using var key = RSA.Create(2048);
        // The stub signs the public key into a certificate for CN=<user>, issued by its own CA and
        // valid from an hour ago for 30 days.
        var certificate = X509Certificate2.CreateFromPem(_fetcher.SignVpnCertificate(token, key.ExportSubjectPublicKeyInfoPem()));
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        // The stub's certificates name no revocation source, so revocation checking is off and the
        // chain depends only on trust in the stub's CA.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(_fetcher.GetCaCertificate()));
        Assert.True(chain.Build(certificate));
        Assert.Equal("CN=alice", certificate.Subject);
        // The stub makes its current and next CA as two separate self-signed certificates with
        // their own keys, so their PEM texts always differ.
        Assert.NotEqual(_fetcher.GetCaCertificate(), _fetcher.GetNextCaCertificate(token));
    }

    [Fact]
    public void ProvidersAreFoundByNameAndById()
    {
        Assert.Equal(ProviderId("Radius"), _fetcher.GetProviderByName("Radius").Id);
        // No stub provider is named "a/b c", so the stub answers 404. The test expects the fetcher
        // to give null for that 404, not throw, and the same for the unknown GUID below.
        Assert.Null(_fetcher.GetProviderByName("a/b c"));
        Assert.Equal("Push", _fetcher.GetProviderById(ProviderId("Push")).Name);
        Assert.Null(_fetcher.GetProviderById(Guid.NewGuid()));
    }

    [Fact]
    public void DownloadScriptsGivesTheNamedScripts()
    {
        // The stub returns only the scripts whose names appear in the "name" query values, so
        // asking for check.sh must leave out clean.sh.
        var scripts = _fetcher.DownloadScripts(SignIn(), ["check.sh"]);
        Assert.Equal("echo ok", Assert.Single(scripts).Content);
    }

    [Fact]
    public async Task UploadLogsSendsTheFile()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "log line");
        await _fetcher.UploadLogsAsync(SignIn(), path, "upload-1", "127.0.0.1");
        // The stub stores the raw request body under the path segment after /logs/, which is why
        // the upload id doubles as the dictionary key.
        Assert.Equal("log line", Encoding.UTF8.GetString(_controller.Logs["upload-1"]));
        File.Delete(path);
    }

    [Fact]
    public void ARefusedApiVersionGivesControllerApiVersionIncompatibleException()
    {
        // The stub reads version=<n> from the Accept header and answers 406 before any routing.
        // One above the client's own version guarantees that refusal, even for an unauthenticated
        // call like GetCaCertificate.
        _controller.MinimumApiVersion = RestFetcher.ClientApiVersion + 1;
        var refused = Assert.Throws<ControllerApiVersionIncompatibleException>(() => _fetcher.GetCaCertificate());
        // The stub's 406 body carries the message "Client API version ... or later is needed.",
        // which the fetcher is expected to expose through ErrorContract.Message.
        Assert.Contains("version", refused.ErrorContract.Message);
    }
}
