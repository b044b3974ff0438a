using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Vpn;

/// <summary>
/// JSON-RPC over a connection from the factory, one JSON message a line. The target takes the
/// driver's calls. No connection, or a lost one, surfaces as IOException, or as AggregateException
/// around the failure where a call is waited on.
/// </summary>
public class VpnRpc(object target, ITextCommunicationFactory factory)
{
    private JsonRpc? _rpc;

    public event Action? OnDisconnected;

    private JsonRpc Rpc => _rpc ?? throw new IOException("Not connected to the driver.");

    public void Connect()
    {
        Close();
        var stream    = factory.Create();
        var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = new(JsonSerializerDefaults.Web) };
        var rpc       = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter), target);
        rpc.Disconnected += (_, _) =>
        {
            if (ReferenceEquals(_rpc, rpc))
            {
                _rpc = null;
                OnDisconnected?.Invoke();
            }
        };
        _rpc = rpc;
        rpc.StartListening();
    }

    public void Close()
    {
        var rpc = _rpc;
        _rpc = null;
        rpc?.Dispose();
    }

    public void Notification(string method, object? parameter)
        => (parameter == null ? Rpc.NotifyAsync(method) : Rpc.NotifyWithParameterObjectAsync(method, parameter)).Wait();

    public void Request(string method, object? parameters, int? timeoutMilliseconds)
    {
        var call = parameters == null
            ? Rpc.InvokeAsync(method)
            : Rpc.InvokeWithParameterObjectAsync(method, parameters);
        if (!call.Wait(timeoutMilliseconds ?? -1))
        {
            throw new TaskCanceledException($"'{method}' timed out.");
        }
    }

    /// <summary>
    /// A driver error comes out as RemoteInvocationException itself.
    /// </summary>
    public T Request<T>(string method, params object?[] parameters)
    {
        try
        {
            return Rpc.InvokeAsync<T>(method, parameters).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(ex.Message, ex);
        }
    }
}
