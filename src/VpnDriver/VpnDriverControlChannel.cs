/*
 * Gives one site a message-stream view over the shared driver link. Incoming control-channel
 * messages are filtered by site id, serialized to JSON and queued in an unbounded channel that
 * ReadMessageAsync drains. Outgoing text is buffered until it contains a newline, then parsed as
 * one JSON document and forwarded with the site id. Losing the driver connection, an error for
 * this site, or Dispose cancels a single token, after which reads fail with IOException. The token
 * is never reset, so the instance is single-use.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// VpnDriverControlChannel provides a control channel to a single site.
///
/// Implements a stream protocol, pretending to be a socket and loads JSON messages in to the inbound queue.
/// </summary>
public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
    private readonly string                                _siteId;
    private readonly CancellationTokenSource               _cancellationTokenSource = new();
    private readonly Channel<string>                       _incomingMessages        = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Holds partial outgoing text between SendMessage calls; guarded by _writeLock.
    /// </summary>
    private          string                                _sendBuffer              = "";
    private readonly object                                _writeLock = new();

    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId                                        = siteId;
        _vpnDriverCommunication                        = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived   += Disconnect;
        vpnDriverCommunication.OnConnectionChanged             += ConnectionChanged;
    }

    private void FilterIncomingMessage(string siteId, object message)
    {
        if (siteId != _siteId)
        {
            return;
        }

        // The message object is re-serialized so readers always receive a JSON string.
        string json = Serializer.ToJson(message);

        try
        {
            // The unbounded channel accepts writes until Dispose completes the writer; messages
            // arriving later are not queued.
            _incomingMessages.Writer.TryWrite(json);
        }
        catch (InvalidOperationException)
        {
            // No-op. Discard message.
        }
    }

    private void ConnectionChanged(bool connected)
    {
        if (!connected)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    private void Disconnect(string siteId)
    {
        if (siteId != _siteId)
        {
            return; // Not us.
        }

        _cancellationTokenSource.Cancel();
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // Once the token is cancelled, by connection loss, a site error or Dispose, the read
            // ends with IOException.
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new System.IO.IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            // This should never happen
            throw new System.IO.IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        lock (_writeLock)
        {
            _sendBuffer += message;
            // Without a newline the text is kept. For example, sending '{"a":' and then '1}'
            // followed by a newline forwards one document {"a":1} on the second call.
            if (_sendBuffer.IndexOf('\n') == -1)
            {
                return; // No flush, nothing to do.
            }

            string buffered = _sendBuffer;
            // The buffer is cleared before parsing, so text that fails to parse is discarded and
            // the JsonException reaches the caller.
            _sendBuffer = "";
            JsonDocument doc = JsonDocument.Parse(buffered);

            VpnDriverControlChannelMessageContract forward = new()
            {
                SiteId  = _siteId,
                Message = doc
            };

            _vpnDriverCommunication.SendControlChannelMessage(forward);
        }
    }

    /// <summary>
    /// Runs the synchronous send on the thread pool; the lock keeps concurrent sends from
    /// interleaving buffer updates.
    /// </summary>
    public Task SendMessageAsync(string message) => Task.Run(() =>
    {
        SendMessage(message);
    });

    public void Dispose()
    {
        // Handlers are detached first so no event can write into the channel while it is being
        // completed.
        _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
        _vpnDriverCommunication.OnControlChannelErrorReceived   -= Disconnect;
        _vpnDriverCommunication.OnConnectionChanged             -= ConnectionChanged;

        try
        {
            _cancellationTokenSource.Cancel();
            _incomingMessages.Writer.Complete();
        }
        catch (ThreadAbortException)
        {
            // This should always happen if we're disposed on thread exit
        }
    }
}
