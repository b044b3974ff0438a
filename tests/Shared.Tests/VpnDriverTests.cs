/*
 * Integration tests that run the VPN driver logic against an in-process driver stub over a named
 * pipe. Each test builds the stub, a driver that talks to it, and logic tying the driver to site
 * status and certificate providers and a retry timer. Dispose tears the logic down before the
 * stub. Tests set provider state, pump Process through polling helpers, and check the text calls
 * the stub recorded and the site statuses written back to the provider.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service;
using Shared.Vpn;
using Stubs.Driver;
using Xunit;

namespace Shared.Tests;

public sealed class VpnDriverTests : IDisposable
{
    /// <summary>
    /// Shared by the logic's timer and by the retry test, which steps time by half and then by the
    /// full interval.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A fresh GUID per test instance gives every test its own pipe.
    /// </summary>
    private readonly string              _pipeName = Guid.NewGuid().ToString("N");
    private readonly DriverStub          _stub;
    private readonly SiteStatusProvider  _provider = new();
    private readonly CertificateProvider _certificates = new();
    private readonly VpnDriver           _driver;
    private readonly VpnDriverLogic      _logic;

    public VpnDriverTests()
    {
        _stub   = new DriverStub(_pipeName);
        _driver = new VpnDriver("vpnd", new NamedPipeCommunicationFactory(_pipeName));
        _logic  = new VpnDriverLogic(_driver, new RetryTimer(RetryInterval), _provider, _certificates);
    }

    public void Dispose()
    {
        // The logic is disposed first, while the stub's pipe still exists.
        _logic.Dispose();
        _stub.Dispose();
    }

    /// <summary>
    /// Two sites; passing null for the second address gives a config the stub refuses with
    /// InvalidSiteConfig.
    /// </summary>
    private static SiteConfig Config(string secondIpv4 = "10.9.0.2")
        => new() { Sites = [new() { Id = "site-a", AllocatedIpv4 = "10.8.0.2" }, new() { Id = "site-b", AllocatedIpv4 = secondIpv4 }] };

    /// <summary>
    /// Polls every 20 ms and fails through Assert after 10 s. The condition is checked first, so a
    /// condition already true returns at once.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10), "Timed out.");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Runs one Process pass per poll, so the logic keeps advancing while the test waits.
    /// </summary>
    private void ProcessUntil(Func<bool> condition) => Until(() =>
    {
        _logic.Process(Time.Now);
        return condition();
    });

    /// <summary>
    /// Counts only exact matches of the recorded call text.
    /// </summary>
    private int Calls(string call) => _stub.Calls.Count(c => c == call);

    /// <summary>
    /// Both sites having a status and the logic being Idle marks the deploy as finished.
    /// </summary>
    private void Deploy()
    {
        _provider.SiteConfig = Config();
        ProcessUntil(() => _provider.Sites?.Statuses.Count == 2 && _logic.Status == LogicStatus.Idle);
    }

    [Fact]
    public void ProcessConnectsAndDeploysOnceASiteConfigIsThere()
    {
        // Without a site config, a pass neither connects nor sends anything.
        _logic.Process(Time.Now);
        Assert.False(_driver.Connected);
        Assert.Empty(_stub.Calls);

        Deploy();
        // Handshake first, then the log level, then one deploy naming the site ids joined by
        // commas.
        Assert.Equal(["hello", "setloglevel Info", "deploy site-a,site-b"], _stub.Calls);
        Assert.All(_provider.Sites!.Statuses.Values, status => Assert.Equal(SiteStatus.Connected, status));
        Assert.False(_driver.OutOfSync);
    }

    [Fact]
    public void AQueuedDisconnectedGatewayReachesTheDriver()
    {
        Deploy();
        _provider.AddDisconnectedGateway(new DisconnectedGateway { SiteId = "site-b", GatewayId = "gw-1" });
        ProcessUntil(() => _provider.Sites!.Statuses["site-b"] == SiteStatus.Disconnected);
        Assert.Equal(1, Calls("disconnect site-b gw-1"));
    }

    [Fact]
    public void LosingThePrerequisitesClosesOnce()
    {
        Deploy();
        // Suspension removes a prerequisite; the two passes check that the close happens only
        // once.
        _provider.Suspended = true;
        _logic.Process(Time.Now);
        _logic.Process(Time.Now);
        Until(() => Calls("undeploy") > 0);
        Assert.False(_driver.Connected);
        Assert.Equal(1, Calls("undeploy"));
    }

    [Fact]
    public void AfterAFailedPassTheNextAttemptWaitsTheRetryInterval()
    {
        var errors = 0;
        // Counts InvalidSiteConfig errors only; other codes add 0.
        _driver.OnError += (code, _) => errors += code == VpnErrorCode.InvalidSiteConfig ? 1 : 0;
        _provider.SiteConfig = Config(secondIpv4: null);
        var start = Time.Now;
        _logic.Process(start);
        // Half an interval later there is still no second deploy, and the logic stays Working.
        _logic.Process(new Time(start.Elapsed + RetryInterval / 2));
        Assert.Equal(1, Calls("deploy site-a,site-b"));
        Assert.Equal(1, errors);
        Assert.Equal(LogicStatus.Working, _logic.Status);

        _provider.SiteConfig = Config();
        // At exactly start plus RetryInterval the retry runs, now with a valid config.
        _logic.Process(new Time(start.Elapsed + RetryInterval));
        Assert.Equal(2, Calls("deploy site-a,site-b"));
    }

    [Fact]
    public void ARefusedDeployRaisesOnErrorAndThrowsRpcException()
    {
        // Uses the communication layer directly, without the logic, to see the raw refusal.
        var communication = new VpnDriverCommunication(new NamedPipeCommunicationFactory(_pipeName));
        VpnErrorCode? error = null;
        communication.OnError += (code, _) => error = code;
        communication.Connect();
        var refused = Assert.Throws<RpcException>(() => communication.Deploy(Config(secondIpv4: null)));
        // The RPC error code carries the numeric VpnErrorCode.
        Assert.Equal((int)VpnErrorCode.InvalidSiteConfig, refused.RpcError.Code);
        Assert.Equal(VpnErrorCode.InvalidSiteConfig, error);
        communication.Close();
    }

    [Fact]
    public void ABadClientCertificateForcesAVpnCertificateUpdate()
    {
        Deploy();
        _stub.RaiseError((int)VpnErrorCode.BadClientCertificate, "bad certificate");
        Until(() => _certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert);

        // With NextCaCert already set, an expired-certificate error must leave it alone. There is
        // nothing to poll for, so the sleep gives the push time to arrive.
        _certificates.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
        _stub.RaiseError((int)VpnErrorCode.ClientCertificateExpired, "expired");
        Thread.Sleep(300);
        Assert.Equal(CertificationForceUpdate.NextCaCert, _certificates.CertificationForceUpdate);
        // While suspended, certificate errors no longer change the force-update state.
        _provider.Suspended = true;
        _certificates.CertificationForceUpdate = CertificationForceUpdate.None;
        _stub.RaiseError((int)VpnErrorCode.BadClientCertificate, "bad certificate");
        Thread.Sleep(300);
        Assert.Equal(CertificationForceUpdate.None, _certificates.CertificationForceUpdate);
    }

    [Fact]
    public void ALostConnectionMarksTheSitesDisconnectedAndTheNextProcessRedeploys()
    {
        Deploy();
        bool? connected = null;
        _logic.OnVpnStatusUpdated += (isConnected, _, _) => connected = isConnected;
        _stub.DropConnection();
        Until(() => connected == false);
        Assert.All(_provider.Sites!.Statuses.Values, status => Assert.Equal(SiteStatus.Disconnected, status));

        // A second deploy call with site-a back to Connected shows the redeploy happened.
        ProcessUntil(() => Calls("deploy site-a,site-b") == 2 && _provider.Sites.Statuses["site-a"] == SiteStatus.Connected);
    }

    [Fact]
    public void PauseOrResumeAndNetworkIdleStatusAreHandedOn()
    {
        var communication = new VpnDriverCommunication(new NamedPipeCommunicationFactory(_pipeName));
        bool? pause = null;
        communication.OnPauseOrResumeReceived += paused => pause = paused;
        communication.Connect();
        // Waiting for the handshake ensures the stub has a connected client before it pushes.
        Until(() => Calls("hello") == 1);
        _stub.PauseResume(true);
        Until(() => pause == true);
        communication.Close();

        Deploy();
        uint idle = 0;
        _logic.OnNetworkIdleStatus += secondsIdle => idle = secondsIdle;
        _stub.NetworkIdle(42);
        Until(() => idle == 42);
        // After suspension, idle notices are no longer passed on, so the value stays 42.
        _provider.Suspended = true;
        _stub.NetworkIdle(7);
        Thread.Sleep(300);
        Assert.Equal(42u, idle);
    }

    [Fact]
    public void LogLevelAndExtraInfoReachTheDriver()
    {
        Deploy();
        // The level changes and then returns to Info; the next pass resends Info, giving two calls
        // in total with the one from Deploy.
        Log.Level = LogLevel.Debug;
        Log.Level = LogLevel.Info;
        _logic.LogExtraInfo();
        _logic.Process(Time.Now);
        Assert.Equal(2, Calls("setloglevel Info"));
        // The extra-info request arrives asynchronously, hence polling.
        Until(() => Calls("log-extra-info") == 1);
    }

    [Fact]
    public async Task TheControlChannelCarriesItsOwnSitesMessages()
    {
        Deploy();
        using var channel = new VpnDriverControlChannel(_driver, "site-a");
        using var other = new VpnDriverControlChannel(_driver, "site-b");
        // A fragment without a newline is held back; the newline in the next send completes it.
        channel.SendMessage("{\"ping\":");
        Assert.DoesNotContain(_stub.Calls, call => call.StartsWith("send-to"));
        await channel.SendMessageAsync(" 1}\n");
        // The echo comes back without the space and the newline.
        Assert.Equal("{\"ping\":1}", await channel.ReadMessageAsync());
        // The site-b channel must not receive site-a's echo.
        var otherRead = other.ReadMessageAsync();
        await Task.Delay(200);
        Assert.False(otherRead.IsCompleted);

        using var unknown = new VpnDriverControlChannel(_driver, "site-x");
        unknown.SendMessage("{}\n");
        // A site that was not deployed makes the read fail with IOException.
        await Assert.ThrowsAsync<IOException>(unknown.ReadMessageAsync);

        _stub.DropConnection();
        // Dropping the connection faults the pending site-b read.
        await Assert.ThrowsAsync<IOException>(() => otherRead);

        // The disposed channel must be collectable, so nothing keeps it alive after disposal.
        var disposed = DisposedChannel();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(disposed.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the channel's local out of the calling test's frame, so the GC can collect
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WeakReference DisposedChannel()
    {
        using var channel = new VpnDriverControlChannel(_driver, "site-a");
        return new WeakReference(channel);
    }
}
