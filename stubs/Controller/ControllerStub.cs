// A plain stand-in of the controller (a sign-in service), for the library's tests and example.
// It is not the controller: it knows a few users and identity providers in code and answers every
// path that ControllerFetcher calls, per shared/design.md.
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs.Controller;

public sealed class ControllerStub : IDisposable
{
    public record Provider(Guid Id, string Name, string Type, string SeedType);

    private record User(string Name, string Password, string Otp);

    private class Refused(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    public static readonly Provider[] Providers =
    [
        new(Guid.Parse("0f6d9a52-6f5e-4a43-9a43-111111111111"), "Local", "Local", "Secret"),
        new(Guid.Parse("0f6d9a52-6f5e-4a43-9a43-222222222222"), "Radius", "Radius", "RadiusChallenge"),
        new(Guid.Parse("0f6d9a52-6f5e-4a43-9a43-333333333333"), "Push", "Push", "Push"),
        new(Guid.Parse("0f6d9a52-6f5e-4a43-9a43-444444444444"), "Fido", "Fido2", "Fido2"),
        new(Guid.Parse("0f6d9a52-6f5e-4a43-9a43-555555555555"), "Enrolled", "Local", null)
    ];

    private static readonly User[] Users = [new("alice", "secret", "123456"), new("bob", "hunter2", "654321")];

    public static readonly (string Name, string Content)[] Scripts = [("check.sh", "echo ok"), ("clean.sh", "rm -f /tmp/x")];

    /// <summary>A request whose Accept version is below this gets 406.</summary>
    public int MinimumApiVersion { get; set; } = 1;

    /// <summary>An older controller: POST /authentication/otp/initialize/ answers 405.</summary>
    public bool OldController { get; set; }

    /// <summary>Whether sign-in answers carry a Verified DNS Names JWT, signed with the stand-in's own key.</summary>
    public bool IssueVerifiedDnsNames { get; set; } = true;

    public ConcurrentDictionary<string, byte[]> Logs { get; } = new();

    /// <summary>The requests received, as "METHOD path", in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public string Url { get; }

    private readonly HttpListener                          _listener = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _radiusStates = new();
    private readonly RSA                                   _dnsNamesKey = RSA.Create(2048);
    private readonly X509Certificate2                      _ca = CreateCa("Stand-in CA");
    private readonly X509Certificate2                      _nextCa = CreateCa("Stand-in next CA");

    /// <summary>Listens on 127.0.0.1 and the port, or a free port for 0.</summary>
    public ControllerStub(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var stub = new ControllerStub(int.Parse(args[0]));
        Console.WriteLine($"Controller stand-in on {stub.Url}");
        Task.Delay(-1).Wait();
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        Requests.Enqueue($"{request.HttpMethod} {request.Url?.AbsolutePath}");
        object answer;
        try
        {
            answer = Route(request);
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = (ex as Refused)?.Status ?? 400;
            answer = new { message = ex.Message };
        }

        Console.WriteLine($"{request.HttpMethod} {request.Url?.PathAndQuery}: {context.Response.StatusCode}");
        var bytes = answer == null ? [] : JsonSerializer.SerializeToUtf8Bytes(answer, JsonSerializerOptions.Web);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private object Route(HttpListenerRequest request)
    {
        var version = Regex.Match(request.Headers["Accept"] ?? "", @"version=(\d+)");
        if (!version.Success || int.Parse(version.Groups[1].Value) < MinimumApiVersion)
        {
            throw new Refused(406, $"Client API version {MinimumApiVersion} or later is needed.");
        }

        var bytes = new MemoryStream();
        request.InputStream.CopyTo(bytes);
        var body = bytes.Length > 0 && request.ContentType?.StartsWith("application/json") == true
            ? JsonNode.Parse(bytes.ToArray()) : null;
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;

        switch ($"{request.HttpMethod} {path}")
        {
            case "POST /authentication/":
                return SignIn(CheckLogin(body), request);
            case "POST /authentication/on-boarding/otp/initialize/":
                return Seed(ProviderByName((string)body?["providerName"]), CheckLogin(body));
            case "POST /authentication/on-boarding/otp/":
                var onBoarding = CheckLogin(body);
                CheckOtp(onBoarding, ProviderByName((string)body?["providerName"]), body?["otp"]);
                return SignIn(onBoarding, request, Guid.NewGuid().ToString());
            case "GET /authentication/refresh-token":
                return new { claimsToken = Issue(Authorize(request).User) };
            case "POST /authentication/otp/initialize/" when OldController:
                throw new Refused(405, "Use GET.");
            case "POST /authentication/otp/initialize/":
                return Seed(ProviderById((string)body?["providerId"]), Authorize(request).User);
            case "GET /authentication/otp/initialize/":
                return Seed(ProviderById(query["provider_id"]), Authorize(request).User);
            case "POST /authentication/otp/":
                var user = Authorize(request).User;
                CheckOtp(user, ProviderById((string)body?["providerId"]), body);
                return SignIn(user, request);
            case "POST /authentication/enter-password":
                var entering = Authorize(request).User;
                if (Users.First(u => u.Name == entering).Password != (string)body?["password"])
                {
                    throw new Refused(401, "Wrong password.");
                }

                return SignIn(entering, request);
            case "GET /authorization/":
                var (authorized, untrusted, _) = Authorize(request);
                var claims = untrusted == null ? null : JsonNode.Parse(Base64Url.DecodeFromChars(untrusted.Split('.')[1]));
                return new { entitlementToken = Jwt(new { sub = authorized, device = claims }, null) };
            case "POST /certificate-authority/csr/client/":
                using (var key = RSA.Create())
                {
                    key.ImportFromPem((string)body?["publicKey"]);
                    var csr = new CertificateRequest($"CN={Authorize(request).User}", key, HashAlgorithmName.SHA256,
                                                     RSASignaturePadding.Pkcs1);
                    var serial = RandomNumberGenerator.GetBytes(8);
                    return new { certificate = csr.Create(_ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), serial).ExportCertificatePem() };
                }
            case "GET /certificate-authority/ca/":
                return new { certificate = _ca.ExportCertificatePem() };
            case "GET /certificate-authority/ca/next":
                Authorize(request);
                return new { certificate = _nextCa.ExportCertificatePem() };
            case "GET /device-scripts/download":
                Authorize(request);
                var names = query.GetValues("name") ?? [];
                return new { data = Scripts.Where(s => names.Contains(s.Name)).Select(s => new { name = s.Name, content = s.Content }) };
            case "POST /authentication/logout/":
                _tokens.TryRemove(Authorize(request).Token, out _);
                return null;
        }

        if (request.HttpMethod == "GET" && path.StartsWith("/identity-providers/by-id/"))
        {
            return ProviderById(path["/identity-providers/by-id/".Length..]);
        }

        if (request.HttpMethod == "GET" && path.StartsWith("/identity-providers/"))
        {
            return ProviderByName(Uri.UnescapeDataString(path["/identity-providers/".Length..]));
        }

        if (request.HttpMethod == "POST" && path.StartsWith("/logs/"))
        {
            Authorize(request);
            Logs[path["/logs/".Length..]] = bytes.ToArray();
            return null;
        }

        throw new Refused(404, $"No {request.HttpMethod} {path}.");
    }

    private static Provider ProviderByName(string name)
        => Providers.FirstOrDefault(p => p.Name == name) ?? throw new Refused(404, $"No provider '{name}'.");

    private static Provider ProviderById(string id)
        => Providers.FirstOrDefault(p => p.Id.ToString() == id) ?? throw new Refused(404, $"No provider '{id}'.");

    private static string CheckLogin(JsonNode login)
    {
        ProviderByName((string)login?["providerName"]);
        var user = Users.FirstOrDefault(u => u.Name == (string)login?["username"] && u.Password == (string)login?["password"]);
        return user?.Name ?? throw new Refused(401, "Wrong username or password.");
    }

    private void CheckOtp(string user, Provider provider, JsonNode otp)
    {
        var state = (string)otp?["state"];
        if (Users.First(u => u.Name == user).Otp != (string)otp?["otp"]
         || (provider.SeedType == "RadiusChallenge" && !(_radiusStates.TryRemove(user, out var issued) && issued == state)))
        {
            throw new Refused(401, "Wrong one-time password.");
        }
    }

    private object Seed(Provider provider, string user)
    {
        switch (provider.SeedType)
        {
            case "Secret":
                var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
                return new { type = "Secret", secret, barcode = "", otpAuthUrl = $"otpauth://totp/{user}?secret={secret}", inputType = "numeric" };
            case "RadiusChallenge":
                var state = _radiusStates[user] = Guid.NewGuid().ToString();
                return new { type = "RadiusChallenge", responseMessage = "Enter the code sent to you.", state, timeout = 30, inputType = "numeric" };
            case "Push":
                return new { type = "Push", sendPassword = true, timeout = 30 };
            case "Fido2":
                return new { type = "Fido2", challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), isRegistrationFlow = true };
            default:
                return new { inputType = "numeric" };
        }
    }

    private object SignIn(string user, HttpListenerRequest request, string onBoardingCookie = null) => new
    {
        claimsToken = Issue(user),
        onDemandClaims = new[] { new { command = "runScript", args = new[] { Scripts[0].Name } }, new { command = "notify", args = new[] { "Welcome" } } },
        deviceScriptChecksums = Scripts.Select(s => new { name = s.Name, checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s.Content))) }),
        verifiedDnsNamesJwts = IssueVerifiedDnsNames
            ? new[] { Jwt(new { exp = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(), names = new[] { request.Url!.Host }, hashes = Array.Empty<string>() }, _dnsNamesKey) }
            : [],
        onBoardingCookie,
        inactivityTimeoutMinutes = 30
    };

    private string Issue(string user)
    {
        var token = Jwt(new { sub = user, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), jti = Guid.NewGuid() }, null);
        _tokens[token] = user;
        return token;
    }

    /// <summary>The user of the bearer's claims token, 401 for a token not issued here or logged out.</summary>
    private (string User, string Untrusted, string Token) Authorize(HttpListenerRequest request)
    {
        var bearer = request.Headers["Authorization"] ?? "";
        var contract = bearer.StartsWith("Bearer ")
            ? JsonNode.Parse(Convert.FromBase64String(bearer["Bearer ".Length..])) : null;
        var token = (string)contract?["ClaimsToken"] ?? "";
        return _tokens.TryGetValue(token, out var user)
            ? (user, (string)contract["UntrustedClaimsToken"], token)
            : throw new Refused(401, "Unknown claims token.");
    }

    /// <summary>An RS256 JWT, or an unsigned one without a key.</summary>
    private static string Jwt(object payload, RSA key)
    {
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = key == null ? "none" : "RS256", typ = "JWT" }));
        var signed = $"{head}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload))}";
        var signature = key?.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{signed}.{(signature == null ? "" : Base64Url.EncodeToString(signature))}";
    }

    private static X509Certificate2 CreateCa(string name)
    {
        var request = new CertificateRequest($"CN={name}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
