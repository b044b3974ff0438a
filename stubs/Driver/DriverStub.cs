// A plain stand-in of the VPN driver, for the library's tests and example. It is not the driver:
// it speaks shared/design.md's protocol on a named pipe and answers from what it is sent, standing
// in for the sites' gateways too.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using StreamJsonRpc;

namespace Stubs.Driver;

public sealed class DriverStub : IDisposable
{
    public record Site(string Id, string AllocatedIpv4);

    private static readonly string[] LogLevels = ["Trace", "Debug", "Info", "Warn", "Error"];

    private readonly string  _pipeName;
    private          JsonRpc _rpc;
    private          Site[]  _sites = [];
    private          bool    _disposed;

    /// <summary>The calls received, as "method" or "method argument", in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public DriverStub(string pipeName)
    {
        _pipeName = pipeName;
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var stub = new DriverStub(args[0]);
        Console.WriteLine($"VPN driver stand-in on pipe '{args[0]}'");
        Task.Delay(-1).Wait();
    }

    public void Dispose()
    {
        _disposed = true;
        _rpc?.Dispose();
    }

    private async Task Serve()
    {
        while (!_disposed)
        {
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                 PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = new(JsonSerializerDefaults.Web) };
            _sites = [];
            // The newest connection is the client's; an older one ends by itself.
            _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(pipe, pipe, formatter), this);
            _rpc.StartListening();
            _ = _rpc.Completion.ContinueWith(_ => pipe.Dispose());
        }
    }

    private void Received(string call)
    {
        Console.WriteLine($"driver: {call}");
        Calls.Enqueue(call);
    }

    [JsonRpcMethod("hello")]
    public void Hello() => Received("hello");

    [JsonRpcMethod("deploy")]
    public async Task Deploy(Site[] sites)
    {
        Received($"deploy {string.Join(",", sites.Select(s => s.Id))}");
        if (sites.Any(s => s.AllocatedIpv4 == null))
        {
            // 2 is the library's VpnErrorCode.InvalidSiteConfig.
            throw new LocalRpcException("A site has no allocated IPv4.") { ErrorCode = 2 };
        }

        _sites = sites;
        await ReportStatus(null);
    }

    [JsonRpcMethod("undeploy")]
    public void Undeploy()
    {
        Received("undeploy");
        _sites = [];
    }

    [JsonRpcMethod("disconnect")]
    public Task Disconnect(string siteId, string gatewayId)
    {
        Received($"disconnect {siteId} {gatewayId}");
        return ReportStatus(siteId);
    }

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string level)
    {
        Received($"setloglevel {level}");
        return LogLevels.Contains(level) ? 0 : 1;
    }

    [JsonRpcMethod("log-extra-info")]
    public void LogExtraInfo() => Received("log-extra-info");

    [JsonRpcMethod("send-to")]
    public Task SendTo(string id, string siteId, JsonElement message)
    {
        Received($"send-to {siteId} {message}");
        return _sites.Any(s => s.Id == siteId)
            ? _rpc.NotifyWithParameterObjectAsync("on-send-to", new { id, siteId, message })
            : _rpc.NotifyWithParameterObjectAsync("on-send-to-error", new { id, siteId });
    }

    public Task RaiseError(int code, string message) => _rpc.NotifyWithParameterObjectAsync("on-error", new { code, message });

    public Task PauseResume(bool pause) => _rpc.NotifyWithParameterObjectAsync("on-pause-resume", new { pause });

    public Task NetworkIdle(uint secondsIdle) => _rpc.NotifyWithParameterObjectAsync("on-network-idle-status", new { secondsIdle });

    /// <summary>Drops the client's connection; the stand-in then waits for a new one.</summary>
    public void DropConnection() => _rpc.Dispose();

    private Task ReportStatus(string disconnectedSiteId)
    {
        var statuses = _sites.ToDictionary(s => s.Id, s => s.Id == disconnectedSiteId ? "Disconnected" : "Connected");
        return _rpc.NotifyWithParameterObjectAsync("on-status", new { sites = statuses, ip4 = _sites.FirstOrDefault()?.AllocatedIpv4, ip6 = (string)null });
    }
}
