/*
 * Wraps a JSON-RPC link to the VPN driver. Outgoing calls go through SendNotification and
 * SendRequest, which mark the link disconnected on transport failures and rethrow them as
 * IOException. The driver's callbacks (site status, errors, control-channel messages,
 * pause/resume, idle time) reach the public Handle methods and are re-raised as events. Connect
 * must run before any request: it reports Connected and then sends a hello. If the multi-user
 * filter loads at construction, Deploy adds an address mapping, and UnDeploy, Close or any
 * disconnect removes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Json = Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    /// <summary>
    /// True only when shim_mum_enable returned Success in the constructor; it gates every mapping
    /// add and remove and cannot change afterwards.
    /// </summary>
    private readonly bool                      _isMultiClient;
    private readonly VpnRpc                    _rpc;

    public delegate void PauseOrResumeDelegate(bool pause);
    
    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public event ErrorDelegate?                        OnError;
    public event SiteStatusChangedDelegate?            OnSiteStatusChanged;
    public event CommunicationStatusChangedDelegate?   OnStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
    public event ControlChannelErrorReceivedDelegate?  OnSendToErrorReceived;
    public event PauseOrResumeDelegate?                OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate?            OnNetworkIdleStatusReceived;

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        // The service gets this instance so that driver callbacks reach the public Handle methods;
        // it must exist before the RPC object that dispatches to it.
        VpnDriverRpcService rpcService = new(this);
        _rpc               = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
        // A link drop seen by the RPC layer runs the same path as an explicit disconnect: status
        // goes to Disconnected and the mapping is removed.
        _rpc.OnDisconnected += HandleDisconnect;

        SslWrapper.ShimMumResult result = SslWrapper.shim_mum_enable();
        if (result == SslWrapper.ShimMumResult.Success)
        {
            _isMultiClient = true;
            Log.Info("Multi-user mode enabled");
        }
        else if (result != SslWrapper.ShimMumResult.NO_DLL)
        {
            Log.Warn($"Multi-user install found, but filter failed to load, error={result}");
        }
    }

    public void HandlePauseResume(bool pause)
    {
        string event_ = pause ? "Pause" : "Resume";
        Log.Info($"'{event_}' received from the driver.");
        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    public void Connect()
    {
        _rpc.Connect();
        // Connected is reported before hello is sent. If hello fails, SendNotification has already
        // reported Disconnected and HandleHello only logs, so Connect returns normally with the
        // status back at Disconnected.
        SetStatus(VpnDriverCommunicationStatus.Connected);
        HandleHello();
    }
    
    /// <summary>
    /// Uninstall the multi-user mapping without affecting 'isMultiClient'.
    /// </summary>
    private void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    private void MumAddMapping(string ip)
    {
        // A null address is skipped, so a site without an allocated IPv4 gets no mapping.
        if (_isMultiClient && ip != null)
        {
            Log.Info("Adding multi-user mapping for " + ip);
            SslWrapper.shim_mum_add_mapping(ip);
        }
    }

    public void Close()
    {
        // Disconnected is reported before the RPC link is closed, so listeners learn of the
        // shutdown first.
        HandleDisconnect();
        _rpc.Close();
        MumRemoveMapping();
    }

    public void Deploy(SiteConfig siteConfig)
    {
        Log.Trace("deploy");
        SendRequest("deploy", siteConfig);
        // The mapping uses only the first site's IPv4, so Sites must hold at least one entry or
        // indexing throws. The mapping is added only if the deploy request returned without
        // throwing.
        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public void UnDeploy()
    {
        Log.Trace("undeploy");
        SendNotification("undeploy", null);
        MumRemoveMapping();
    }

    public void Disconnect(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect");
        SendNotification("disconnect", disconnectedGateway);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Trace("setloglevel");
        string logLevelString = logLevel.ToString();
        // The level is sent as its enum name, e.g. LogLevel.Debug becomes "Debug". A remote error
        // makes SendRequest return default(int), which is 0, so after OnError fires this method
        // does not throw; only a non-zero reply throws.
        int    ret            = SendRequest<int>("setloglevel", logLevelString);
        if (ret != 0)
        {
            throw new OperationFailedException($"Couldn't set loglevel");
        }
    }

    public void LogExtraInfo()
    {
        Log.Trace("log-extra-info");
        try
        {
            // A timeout still goes through SendRequest's transport path, which closes the link and
            // reports Disconnected before the exception is swallowed here.
            SendRequest("log-extra-info", null, timeoutMilliseconds: 1000);
        }
        catch (Exception)
        {
            // Avoid throwing exceptions in this path, as it will never
            // be possible to detect a lost connection otherwise
            Log.Warn("Failed to request logging of extra information.");
        }
    }

    private void HandleDisconnect()
    {
        SetStatus(VpnDriverCommunicationStatus.Disconnected);
        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status) { NotifyOnStatusChanged(status); }

    private void SendNotification(string method, object? parameter)
    {
        try
        {
            _rpc.Notification(method, parameter);
        }
        catch (Exception ex) when (ex is System.IO.IOException or
                                       TaskCanceledException or
                                       AggregateException)
        {
            HandleDisconnect();
            throw new System.IO.IOException(ex.Message);
        }
    }

    private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
    {
        try
        {
            _rpc.Request(method, parameters, timeoutMilliseconds);
        }
        catch (AggregateException e) when (e.InnerException is StreamJsonRpc.RemoteInvocationException ex)
        {
            HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);
            throw new RpcException(new RpcError {Code = ex.ErrorCode, Message = ex.Message});
        }
        catch (Exception ex) when (ex is System.IO.IOException or
                                       TaskCanceledException or
                                       AggregateException)
        {
            // Unlike the other send paths, a failed untyped request also closes the RPC link
            // before reporting Disconnected.
            _rpc?.Close();
            HandleDisconnect();
            throw new System.IO.IOException(ex.Message);
        }
    }

    private T SendRequest<T>(string method, params object?[] parameters)
    {
        try
        {
            return _rpc.Request<T>(method, parameters);
        }
        catch (StreamJsonRpc.RemoteInvocationException ex)
        {
            HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);
            return default!;
        }
        catch (Exception ex) when (ex is System.IO.IOException or
                                       TaskCanceledException or
                                       AggregateException)
        {
            HandleDisconnect();
            throw new System.IO.IOException(ex.Message);
        }
    }

    public void HandleOnLogDelegate(string logMessage) { Log.Debug($"Log:{logMessage}"); }

    public void HandleError(VpnErrorCode vpnErrorCode, string message) { OnError?.Invoke(vpnErrorCode, message); }

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        // Serialization runs only when debug logging is on, so the JSON cost is skipped otherwise.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"OnStatus: '{Json.Serializer.ToJson(sites)}'");
        }

        // The dictionary is wrapped in a Sites object, and the driver's IPv4 and IPv6 strings are
        // passed through unchanged.
        NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
    }

    public void SendToMessage(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled)
        {
            Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
        }

        // Must be set to keep the current protocol with the driver
        contract.Id = "staticid";

        SendNotification("send-to", contract);
    }

    public void HandleOnSendToMessage(string id, string siteId, object message)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
        }

        // Note. id is not dispatched, set as static in the RPC messages up until client 4.3

        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");

        // Note. id is not dispatched, set as static in the RPC messages up until client 4.3

        OnSendToErrorReceived?.Invoke(siteId);
    }

    public void HandleHello()
    {
        try
        {
            // Hello is best effort: an IOException from SendNotification, which has already marked
            // the link disconnected, is only logged.
            SendNotification("hello", null);
        }
        catch (System.IO.IOException ex)
        {
            Log.Warn($"Unable to send notification '{ex.Message}'");
        }
    }

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status) { OnStatusChanged?.Invoke(status); }
}
