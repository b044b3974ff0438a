// The library against the controller and VPN driver stand-ins of stubs/.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Service;
using Stubs.Controller;
using Stubs.Driver;

using var controller = new ControllerStub();
var pipeName = $"example-{Guid.NewGuid():N}";
using var driver = new DriverStub(pipeName);

// 1. The controller: sign in, authorize with a device claim, sign a VPN certificate.
using var fetcher = new ControllerFetcher(new RestFetcher(controller.Url), "127.0.0.1");
fetcher.Connect();
var signIn = fetcher.GetClaimsToken(new IdentityProvider("Local", "alice", "secret"),
                                    new DeviceInfo { Id = "device-1", Hostname = Environment.MachineName }, null, null);
Console.WriteLine($"Signed in; on-demand claims kept: {string.Join(", ", signIn.OnDemandClaims.Select(c => c.Command))}");
var authorization = fetcher.Authorize(signIn.ClaimsToken, new DeviceClaimsToken { ["os"] = "linux" });
Console.WriteLine($"Entitlement: {authorization.Claims["sub"]}, device {authorization.Claims["device"]}");
var ca = X509Certificate2.CreateFromPem(fetcher.GetCaCertificate());
// Only the public key is sent to be signed, and the private key stays in this process.
using var key = RSA.Create(2048);
var certificate = X509Certificate2.CreateFromPem(fetcher.SignVpnCertificate(signIn.ClaimsToken, key.ExportSubjectPublicKeyInfoPem()));
Console.WriteLine($"VPN certificate: {certificate.Subject}, issued by {certificate.Issuer} (CA {ca.Subject})");

// 2. The driver: Process until it reports both sites.
var siteStatusProvider = new SiteStatusProvider
{
    SiteConfig = new SiteConfig { Sites = [new() { Id = "site-a", AllocatedIpv4 = "10.8.0.2" }, new() { Id = "site-b", AllocatedIpv4 = "10.9.0.2" }] }
};
var vpnDriver = new VpnDriver("vpnd", new NamedPipeCommunicationFactory(pipeName));
var logic = new VpnDriverLogic(vpnDriver, new RetryTimer(TimeSpan.FromSeconds(1)), siteStatusProvider, new CertificateProvider());
logic.OnVpnStatusUpdated += (connected, ip4, _) => Console.WriteLine($"Driver connected: {connected}, IPv4: {ip4}");
// The loop stops once both sites have a status, or after 100 passes of about 50 ms each. A null
// Sites counts as not finished yet.
for (var pass = 0; pass < 100 && siteStatusProvider.Sites?.Statuses.Count != 2; pass++)
{
    logic.Process(Time.Now);
    Thread.Sleep(50);
}

Console.WriteLine($"Sites: {string.Join(", ", siteStatusProvider.Sites!.Statuses)}; logic {logic.Status}");

// 3. One message out and back on site-a's control channel.
using (var channel = new VpnDriverControlChannel(vpnDriver, "site-a"))
{
    channel.SendMessage("{\"ping\": 1}\n");
    // Result blocks until the answer arrives, and a failure is wrapped in an AggregateException.
    Console.WriteLine($"Control channel answer: {channel.ReadMessageAsync().Result}");
}

// 4. Undeploy and close, then log out.
logic.Dispose();
fetcher.Logout(signIn.ClaimsToken);
Console.WriteLine("Closed the driver and logged out.");
