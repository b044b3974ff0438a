/*
 * Drives the VPN driver from a polling loop. When the retry timer allows, Process connects the
 * driver, pushes the log level, closes or syncs the site configuration depending on prerequisites,
 * applies site updates and reports disconnected gateways. Driver events come in separately: site
 * statuses are parked in _updatedSites under a lock on the site status provider and applied on the
 * next pass, while errors, idle time and connection changes are handled at once. Every driver
 * event is ignored while the session is suspended.
 */
using System;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverLogic
{
    /// <summary>
    /// Set to Working at the start of each Process call and on site config updates; only a
    /// successful pass with the driver in sync sets Idle.
    /// </summary>
    public LogicStatus Status { get; private set; }

    /// <summary>
    /// Last connection state reported by the driver; site updates are dropped while it is false.
    /// </summary>
    private bool   _connected;
    private string? _ipV4;
    private string? _ipV6;

    public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
    public event NetworkIdleStatusDelegate?        OnNetworkIdleStatus;

    private readonly IVpnDriver                               _vpnDriver;
    private readonly RetryTimer                               _vpnDriverReconnectRetryTimer;
    private readonly ISiteStatusProvider                      _siteStatusProvider;
    private readonly ICertificateProvider                     _certificateProvider;
    private readonly string                                   _debugName;
    /// <summary>
    /// Set after each connect and on every log level change, so the next pass sends the current
    /// level.
    /// </summary>
    private          bool                                     _trySetLogLevel;
    /// <summary>
    /// Set whenever prerequisites are fulfilled, so a later lapse closes the driver exactly once
    /// until they are fulfilled again.
    /// </summary>
    private          bool                                     _canUnDeploy;
    /// <summary>
    /// Latest site statuses from the driver, waiting to be applied; written and read only under the
    /// lock on _siteStatusProvider.
    /// </summary>
    private          Sites.Types.Sites? _updatedSites;

    public VpnDriverLogic(IVpnDriver        vpnDriver,
                          RetryTimer        reconnectRetryTimer,
                          ISiteStatusProvider siteStatusProvider,
                          ICertificateProvider certificateProvider)
    {
        Status                        = LogicStatus.Working;
        _debugName                    = vpnDriver.DriverName;
        _vpnDriver                    = vpnDriver;
        _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
        // Starts Inactive; Process switches it to Normal before each attempt and back to Inactive
        // after a successful one.
        _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        _siteStatusProvider           = siteStatusProvider;
        _certificateProvider          = certificateProvider;
        _vpnDriver.OnSiteStatusChanged       += HandleOnSiteStatusesChanged;
        _vpnDriver.OnError                   += HandleError;
        _vpnDriver.OnConnectionChanged       += VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus       += HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged                   += HandleLogLevelChanged;
    }

    public void Dispose()
    {
        _vpnDriver.OnSiteStatusChanged      -= HandleOnSiteStatusesChanged;
        _vpnDriver.OnError                  -= HandleError;
        _vpnDriver.OnConnectionChanged      -= VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus      -= HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged                   -= HandleLogLevelChanged;
        Log.Info(_debugName.CreateCallerLog("Closing connection."));
        _vpnDriver.Close();
    }

    public void Process(Time currentTime)
    {
        Status = LogicStatus.Working;

        if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is armed before the attempt, so if an exception leaves ProcessInternal the
            // timer stays Normal and the next timeout retries.
            _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            if (ProcessInternal())
            {
                _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                // A driver that is still out of sync keeps Status at Working even after a
                // successful pass.
                if (!_vpnDriver.OutOfSync)
                {
                    Status = LogicStatus.Idle;
                }
            }
        }
        catch (System.IO.IOException ex)
        {
            // Transport, RPC and driver-operation failures are only logged; the still-armed retry
            // timer schedules the next attempt.
            Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{ex.Message}'."));
        }
        catch (RpcException ex)
        {
            Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{ex.RpcError}'."));
        }
        catch (OperationFailedException ex)
        {
            Log.Warn(_debugName.CreateCallerLog($"Driver operation failed. Reason '{ex.Message}'."));
        }
        // Only thrown by validation of JSON-schema to an object, inherits from System.Exception.
        catch (FormatException ex)
        {
            // Unlike the logged failures above, these two are rethrown as
            // ApiVersionIncompatibleException and leave Process.
            throw new ApiVersionIncompatibleException(ex.Message, ex);
        }
        // Only thrown by validation of JSON-schema  to an object, inherits from System.Exception.
        catch (NotImplementedException ex)
        {
            throw new ApiVersionIncompatibleException(ex.Message, ex);
        }
    }

    public void LogExtraInfo()
    {
        _vpnDriver.LogExtraInfo();
    }

    /// <summary>
    /// Every path returns true; failures are signalled only by exceptions, which Process catches.
    /// </summary>
    private bool ProcessInternal()
    {
        if (!_vpnDriver.Connected)
        {
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // Without prerequisites, a disconnected driver is not connected and the pass
                // counts as done.
                return true;
            }

            Log.Info(_debugName.CreateCallerLog("Connecting."));
            _vpnDriver.Connect();
            _trySetLogLevel = true;
        }

        if (_trySetLogLevel)
        {
            Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
            _vpnDriver.SetLogLevel(Log.Level);
            _trySetLogLevel = false;
        }

        // Checked again after connecting: if prerequisites lapse while connected, the driver is
        // closed once, guarded by _canUnDeploy.
        if (!_siteStatusProvider.ArePrerequisitesFulfilled())
        {
            if (_canUnDeploy)
            {
                Log.Info(_debugName.CreateCallerLog(
                             "Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                _vpnDriver.Close();
                _canUnDeploy = false;
            }
        }
        else
        {
            _canUnDeploy = true;
            if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
            {
                // Send updated configuration if available
                _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
            }
        }

        // Site statuses stored by the driver event handler are applied here. Clearing the field
        // under the same lock means each update is applied once.
        lock (_siteStatusProvider)
        {
            if (_updatedSites != null)
            {
                Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                _siteStatusProvider.Sites = _updatedSites;
                _updatedSites             = null;
            }
        }

        var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
        if (disconnectedGateways.Count > 0)
        {
            // All gateways popped from the provider are forwarded to the driver in one call.
            _vpnDriver.GatewayDisconnected(disconnectedGateways);
        }

        return true;
    }

    private void HandleError(VpnErrorCode code, string message)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver error because this session is suspended");
            return;
        }

        Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

        // A rejected client certificate forces a VPN certificate renewal, unless a NextCaCert
        // update is already pending, which is left in place.
        if (code.IsBadClientCertificate()
         && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
        {
            Log.Info(_debugName.CreateCallerLog(
                         $"Rejected the VPN certificate with '{message}'. Will renew it."));
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        }
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring idle timeout update because this session is suspended");
            return;
        }

        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site update because this session is suspended");
            return;
        }

        if (!_connected)
        {
            Log.Debug("Ignoring site update because driver disconnect is ongoing");
            return; // Don't accept site updates when disconnecting, this minimizes a race.
        }

        var statuses = string.Join(";", sites.Statuses);
        Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

        lock (_siteStatusProvider)
        {
            // Only the newest pending update is kept; an earlier one not yet applied by Process is
            // replaced.
            if (_updatedSites != null)
            {
                Log.Debug("Got new sites updated. Ignoring queued.");
            }

            // We don't create a new object here as we would lose the cached site config.
            _updatedSites = sites;
        }

        // The addresses are stored so that connection change events can report them as well.
        _ipV4 = ip4;
        _ipV6 = ip6;
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site config update because this session is suspended");
            return;
        }

        Status = LogicStatus.Working;
    }
    
    private void VpnDriverOnConnectionChanged(bool connected)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver connection update because this session is suspended");
            return;
        }

        if (!connected)
        {
            // On disconnect, any pending update is discarded and all sites are marked
            // disconnected, under the same lock Process uses to apply updates.
            lock (_siteStatusProvider)
            {
                _updatedSites = null;
                _siteStatusProvider.SetAllSitesDisconnected();
            }
        }

        // Set before notifying, so listeners and later site updates see the new state.
        _connected = connected;
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }
    
    private void HandleLogLevelChanged(LogLevel logLevel)
    {
        // Only a flag: the level is sent on the next ProcessInternal run.
        _trySetLogLevel = true;
    }
}
