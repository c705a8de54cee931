/*
 * Tracks four layered connectivity flags (network access, reachability of an internet check host,
 * reachability of a health-check URI, and whether re-authentication succeeds), stores them in a
 * shared IConnectivityState and raises a change event on the UI dispatcher whenever one flips. The
 * platform ConnectivityChanged event, plus one call at construction, starts the chain: network
 * access is read on the dispatcher, confirmed by an HTTP probe on Windows builds before 22000
 * (Windows 11), and only a change of the online flag re-evaluates internet, health access, health
 * check and re-authentication in that order. While online but lacking internet or health access, a
 * repeating 5-second timer re-probes until the flag turns true or the device goes offline. Static
 * semaphores serialise timer bookkeeping, the public health check and re-authentication.
 */
using System.Threading;
using System.Timers;
using Microsoft.Maui.Networking;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Connectivity;

namespace Toolbox.Mobile.Ui.Services.Implementations;


/// <summary>
/// Implements IConnectivityState only by forwarding to the injected state object, so every reader
/// of that shared object sees the flags written here.
/// </summary>
public class ConnectivityService : IConnectivityService, IConnectivityState
{
    private readonly EnvironmentHelper _environmentHelper;
    private readonly IRestWebService _restWebService;
    /// <summary>
    /// Holds the actual flag values; the four properties below read and write it directly without
    /// raising events, so changes meant to notify listeners must go through the Set methods.
    /// </summary>
    private readonly IConnectivityState _connectivityState;

    /// <summary>
    /// Serves both as the semaphore wait timeout and as the interval of the two retry timers.
    /// </summary>
    private const int _millisecondsSemaphoreDuration = 5000; // How long to wait for switching criticall semaphores

    /// <summary>
    /// Created lazily on the first failed internet probe while online and reset to null once
    /// internet returns or the device goes offline; null means no retry is pending.
    /// </summary>
    private System.Timers.Timer _internetConnectionRestored;
    private System.Timers.Timer _healthAccessConnectionRestored;

    public bool IsOnline { get => _connectivityState.IsOnline; set => _connectivityState.IsOnline = value; }
    public bool HasInternet { get => _connectivityState.HasInternet; set => _connectivityState.HasInternet = value; }
    public bool HasHealthAccess { get => _connectivityState.HasHealthAccess; set => _connectivityState.HasHealthAccess = value; }
    public bool HasAuthentication { get => _connectivityState.HasAuthentication; set => _connectivityState.HasAuthentication = value; }

    public event EventHandler? OnlineChanged;
    public event EventHandler? InternetChanged;
    public event EventHandler? HeathAccessChanged;
    public event EventHandler? AuthenticateChanged;

    private String _internetConnectionHostName => _environmentHelper.InternetCheckHost;

    /// <summary>
    /// Static, so these locks are shared by every instance of the service, not just this one.
    /// </summary>
    private static SemaphoreSlim _healthAccessSemaphore = new SemaphoreSlim(1, 1);
    private static SemaphoreSlim _internetAccessSemaphore = new SemaphoreSlim(1, 1);
    private static SemaphoreSlim _authenticateAccessSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Kept separate from _healthAccessSemaphore: this one guards the one-shot health check, the
    /// other guards management of the health retry timer.
    /// </summary>
    private static SemaphoreSlim _healthAccessCheckSemaphore = new SemaphoreSlim(1, 1);

    public ConnectivityService(EnvironmentHelper environmentHelper, IRestWebService restWebService, IConnectivityState connectivityState)
    {
        this._environmentHelper = environmentHelper;
        this._restWebService = restWebService;
        this._connectivityState = connectivityState;

        // Subscribed before the initial evaluation so a change arriving during startup is not
        // missed.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;

        // Null arguments are fine because the handler ignores both; if the measured online state
        // equals the value already in the shared state, no further evaluation follows.
        OnConnectivityChanged(null, null);
    }

    /// <summary>
    /// Returns false without touching HasHealthAccess when the lock is not obtained within 5000 ms;
    /// a probe exception is logged and also yields false.
    /// </summary>
    public async Task<Boolean> PerformHealthCheckNow()
    {
        var connected = false;

        if (_healthAccessCheckSemaphore.Wait(_millisecondsSemaphoreDuration))
        {
            try
            {
                connected = await _restWebService.CanReachUriAsync(new Uri(_environmentHelper.HealthcheckUri));
            }
            catch (Exception ex)
            {
                Loggers.Logger.Exception(ex);
            }
            finally
            {
                // In finally so a failed probe still records HasHealthAccess as false before the
                // lock is released.
                SetHealthAccess(connected);

                _healthAccessCheckSemaphore.Release();
            }
        }

        return connected;
    }

    /// <summary>
    /// If the lock times out, the freshly constructed result is returned unchanged and
    /// HasAuthentication is left as it was.
    /// </summary>
    public async Task<ConnectivityAuthenticationResult> PerformReAuthenticateNow()
    {
        ConnectivityAuthenticationResult result = new ConnectivityAuthenticationResult();

        if (_authenticateAccessSemaphore.Wait(_millisecondsSemaphoreDuration))
        {
            try
            {
                var reauthenticate = await _restWebService.Reauthenticate();

                result.ErrorMessage = reauthenticate.error;
                // The service reports an invalid key, so the flag is inverted: isInvalidKey true
                // means TokenValid false.
                result.TokenValid = !reauthenticate.isInvalidKey;
                result.CanAuthenticate = reauthenticate.success;
            }
            catch (InternalServerException _)
            {
                // We are presumably online, not revoked, but different error occurred
                result.CanAuthenticate = false;
                result.TokenValid = true;
            }
            finally
            {
                // Runs for any exception too; exceptions other than InternalServerException still
                // update HasAuthentication from whatever fields were set, release the lock and
                // then propagate to the caller.
                SetHasAuthentication(result.CanAuthenticate && result.TokenValid);

                _authenticateAccessSemaphore.Release();
            }
        }

        return result;
    }

    /// <summary>
    /// Sender and arguments are ignored; every platform change triggers a full re-read of network
    /// access.
    /// </summary>
    void OnConnectivityChanged(Object? sender, ConnectivityChangedEventArgs? e)
    {
        EvaluateOnlineConnectivity();
    }

    void CheckForInternetAccessRestored()
    {
        // Lock for reading
        if (_internetAccessSemaphore.Wait(_millisecondsSemaphoreDuration))
        {
            try
            {
                if (IsOnline)
                {
                    if (!HasInternet)
                    {
                        // We are online but no internet access, check if momentary or permanent
                        if (_internetConnectionRestored == null)
                        {
                            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForInternetAccessRestored)} We are online but internet access check failed, checking if restored now");

                            // System.Timers.Timer repeats by default, so Elapsed fires every 5000
                            // ms until Stop is called below.
                            _internetConnectionRestored = new System.Timers.Timer(_millisecondsSemaphoreDuration) { };
                            _internetConnectionRestored.Elapsed += _internetConnectionRestored_Elapsed;
                        }

                        // Calling Start on an already running timer changes nothing, so repeated
                        // calls from each Elapsed probe keep a single timer alive.
                        _internetConnectionRestored.Start();
                    }
                    else
                    {
                        // We are online with internet access no need to keep checking, clear
                        if (_internetConnectionRestored != null)
                        {
                            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForInternetAccessRestored)} Internet access restored, clearing timer");

                            _internetConnectionRestored.Stop();
                            // Dropping the reference means a later failure builds a new timer with
                            // a fresh Elapsed subscription.
                            _internetConnectionRestored= null;
                        }
                    }
                }
                else
                {
                    // We are offline no need to keep checking, clear
                    if (_internetConnectionRestored != null)
                    {
                        Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForInternetAccessRestored)} no longer online, clearing timer");

                        _internetConnectionRestored.Stop();
                        _internetConnectionRestored = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Loggers.Logger.Exception(ex);
            }
            finally
            {
                // Remember to release the lock
                _internetAccessSemaphore.Release();
            }
        }
        else
        {
            // On timeout the timer is neither started nor stopped; the next evaluation gets
            // another chance.
            Loggers.Logger.Info(String.Format($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null"));
        }
    }

    void CheckForHealthAccessRestored()
    {
        // Lock for reading
        if (_healthAccessSemaphore.Wait(_millisecondsSemaphoreDuration))
        {
            try
            {
                if (IsOnline)
                {
                    if (!HasHealthAccess)
                    {
                        // We are online but no health access, check if momentary or permanent
                        if (_healthAccessConnectionRestored == null)
                        {
                            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForHealthAccessRestored)} We are online but health access check failed, checking if restored now");

                            // Same 5000 ms repeating pattern as the internet timer, driving
                            // EvaluateHealthAccessConnection.
                            _healthAccessConnectionRestored = new System.Timers.Timer(_millisecondsSemaphoreDuration);
                            _healthAccessConnectionRestored.Elapsed += _healthAccessConnectionRestored_Elapsed;
                        }

                        _healthAccessConnectionRestored.Start();
                    }
                    else
                    {
                        // We are online with health access no need to keep checking, clear
                        if (_healthAccessConnectionRestored != null)
                        {
                            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForHealthAccessRestored)} Health access restored, clearing timer");

                            _healthAccessConnectionRestored.Stop();
                            _healthAccessConnectionRestored = null;
                        }
                    }
                }
                else
                {
                    // We are offline no need to keep checking, clear
                    if (_healthAccessConnectionRestored != null)
                    {
                        Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(CheckForHealthAccessRestored)} no longer online, clearing timer");

                        _healthAccessConnectionRestored.Stop();
                        _healthAccessConnectionRestored = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Loggers.Logger.Exception(ex);
            }
            finally
            {
                // Remember to release the lock
                _healthAccessSemaphore.Release();
            }
        }
        else
        {
            Loggers.Logger.Info(String.Format($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null"));
        }
    }

    /// <summary>
    /// Runs on a timer thread; the guard skips the probe if the flags changed since the timer
    /// fired, and the returned task is not awaited, so the handler returns at once.
    /// </summary>
    void _internetConnectionRestored_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (IsOnline && !HasInternet)
        {
            EvaluateInternetConnection();
        }
    }

    /// <summary>
    /// Mirrors the internet handler: probes only while online and still lacking health access.
    /// </summary>
    void _healthAccessConnectionRestored_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (IsOnline && !HasHealthAccess)
        {
            EvaluateHealthAccessConnection();
        }
    }

    /// <summary>
    /// Contains no await, so it completes as soon as the dispatcher work is queued; the evaluation
    /// itself finishes later.
    /// </summary>
    async Task EvaluateOnlineConnectivity()
    {
        EvaluateOnlineConnectivityForWindows();
    }

    void EvaluateOnlineConnectivityForWindows()
    {
        //NOTE: Workaround for Windows WinUI3, where Connectivity.NetworkAccess is not reliable on Windows 10.
        Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
        {
            // NetworkAccess is read on the UI thread; only NetworkAccess.Internet counts as
            // online, so Local, ConstrainedInternet and None all start as offline.
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;

            // Moves the HTTP probe and the whole evaluation cascade off the UI thread.
            Task.Run(async () =>
            {
                // Only check again if the network access state is not Internet and the OS is older than Windows 11
                if (!isOnline && System.Environment.OSVersion.Version.Build < 22000)
                {
                    // Isn't Windows 11, check the hard way
                    isOnline = await _restWebService.CanReachUriAsync(new Uri(_internetConnectionHostName));
                }

                await EvaluateOnlineConnectivityInternal(isOnline);
            }).ConfigureAwait(false);
        });
    }

    async Task EvaluateOnlineConnectivityInternal(Boolean isOnline)
    {
        // Only a change cascades; for example staying online while moving from Wi-Fi to cellular
        // re-probes nothing here.
        if (IsOnline != isOnline)
        {
            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(EvaluateOnlineConnectivity)} IsOnline state changed from {IsOnline} to {isOnline}");

            IsOnline = isOnline;

            Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
            {
                ///We have to fire the event from the main thread or else the notifications all occur on non main threads causing WinUI nuget references to explode.
                OnlineChanged?.Invoke(this, EventArgs.Empty);
            });

            // Order matters: the health check and re-authentication below read HasInternet, so it
            // must be updated first.
            await EvaluateInternetConnection();
            await EvaluateHealthAccessConnection();

            // Probes again only when HasInternet is true; otherwise it sets HasHealthAccess to
            // false without a network call.
            await EvaluateHealthCheck();
            await EvaluateReAuthenticate();
        }
    }

    async Task EvaluateHealthCheck()
    {
        // Example: online with HasInternet false gives false immediately, no request sent.
        var isConnected = (IsOnline && HasInternet) ? await PerformHealthCheckNow() : false;
        SetHealthAccess(isConnected);
    }

    async Task EvaluateReAuthenticate()
    {
        var isAuthenticated = false;

        if (IsOnline && HasInternet)
        {
            var reAuthenticateResult = await PerformReAuthenticateNow();

            // Authentication counts only when the service both accepted the attempt and did not
            // report the key as invalid.
            isAuthenticated = reAuthenticateResult.CanAuthenticate && reAuthenticateResult.TokenValid;
        }

        SetHasAuthentication(isAuthenticated);
    }

    async Task EvaluateInternetConnection()
    {
        // Offline short-circuits to false without touching the network.
        var isInternetReachable = IsOnline ? await _restWebService.CanReachUriAsync(new Uri(_internetConnectionHostName)) : false;
        SetInternetConnection(isInternetReachable);

        // Called after the flag is set so the timer decision sees the new HasInternet value.
        CheckForInternetAccessRestored();
    }

    void SetInternetConnection(Boolean isInternetReachable)
    {
        // Comparing before assigning makes the event fire only on a real change, not on every
        // probe.
        if (HasInternet != isInternetReachable)
        {
            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(EvaluateInternetConnection)} HasInternet state changed from {HasInternet} to {isInternetReachable}");

            HasInternet = isInternetReachable;

            // Handlers run later on the UI thread and receive no value, so they should read the
            // properties current at that time.
            Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
            {
                ///We have to fire the event from the main thread or else the notifications all occur on non main threads causing WinUI nuget references to explode.
                InternetChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    async Task EvaluateHealthAccessConnection()
    {
        var isHealthReachable = IsOnline ? await _restWebService.CanReachUriAsync(new Uri(_environmentHelper.HealthcheckUri)) : false;
        SetHealthAccess(isHealthReachable);

        CheckForHealthAccessRestored();
    }

    /// <summary>
    /// Also called from PerformHealthCheckNow, so both the direct probe and the health check feed
    /// the same flag and event.
    /// </summary>
    void SetHealthAccess(Boolean isHealthReachable)
    {
        if (HasHealthAccess != isHealthReachable)
        {
            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(EvaluateHealthAccessConnection)} HealthAccess state changed from {HasHealthAccess} to {isHealthReachable}");

            HasHealthAccess = isHealthReachable;

            Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
            {
                ///We have to fire the event from the main thread or else the notifications all occur on non main threads causing WinUI nuget references to explode.
                HeathAccessChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// Fed by both PerformReAuthenticateNow and EvaluateReAuthenticate; the event fires only when
    /// the combined result differs from the stored flag.
    /// </summary>
    void SetHasAuthentication(Boolean hasAuthentication)
    {
        if (HasAuthentication != hasAuthentication)
        {
            Loggers.Logger.Info($"{nameof(ConnectivityService)}.{nameof(EvaluateHealthAccessConnection)} HasAuthentication state changed from {HasAuthentication} to {hasAuthentication}");

            HasAuthentication = hasAuthentication;

            Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
            {
                ///We have to fire the event from the main thread or else the notifications all occur on non main threads causing WinUI nuget references to explode.
                AuthenticateChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
