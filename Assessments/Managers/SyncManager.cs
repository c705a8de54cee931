/*
 * Runs the app's server synchronisation as an ordered list of steps, and keeps one open referral
 * backed up on a timer. Sync resets the chosen steps and runs their actions in order on a
 * thread-pool task with a shared cancellation token. It stops at the first failed step and stores
 * the sync time only when every step has succeeded, and a throttle setting is compared against
 * that time. SyncState is derived from the step flags, and OnSyncUpdated reports step changes.
 * StartReferralBackup enables the timer; each tick calls ForceReferralBackup, which pauses the
 * timer, saves and uploads the referral through RunBackupAsync, then re-enables it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Riok.Mapperly.Abstractions;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.IoiModels;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Model.EnumTypes;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Extensions;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;
using static Toolbox.Mobile.Assessments.Model.Referrals.IATReferralModel;

namespace Toolbox.Mobile.Assessments.Managers
{
    /// <summary>
    /// Holds state that the calling thread, the task started by Sync and the timer's thread-pool
    /// callbacks all read and write: the steps, the token source, the backup referral and the
    /// timer.
    /// </summary>
    public class SyncManager : IDisposable
    {
        /// <summary>
        /// One source is shared by every Sync run. Sync resets it or replaces it before starting,
        /// CancelSyncInProgress cancels it, IsCancellation reads it and Dispose disposes it.
        /// Because Sync may swap in a new instance, a reference kept from an earlier run can point
        /// to a disposed source.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// 60 * 15 = 900 seconds, fifteen minutes; used as the default when the stored backup
        /// interval is missing or zero.
        /// </summary>
        public const int DefaultBackupTimeInSeconds = 60 * 15;

        #region Dependancies

        private readonly AuthenticationManager _authenticationManager;
        private readonly IConnectivityService _connectivityService;
        private readonly SupportPlanReviewRepository _supportPlanReviewRepository;
        private readonly HandshakeRepository _handshakeRepository;
        private readonly VersionRepository _versionRepository;
        private readonly ReferralRepository _referralRepository;
        private readonly IATReferralManager _iatReferralManager;
        private readonly OrganisationRepository _organisationRepository;
        private readonly IATReferralsRepository _iatReferralsRepository;
        private readonly UserRepository _userRepository;
        private readonly FacilityRepository _facilityRepository;
        private readonly LovsManager _lovsManager;
        private readonly ISettingService _settingService;
        /// <summary>
        /// Multicast handler raised by the RunBackupAsync overloads with the upload result;
        /// StartReferralBackup adds to it and StopReferralBackup removes from it.
        /// </summary>
        private EventHandler<bool> _onReferralBackupCompleted;
        /// <summary>
        /// The single referral the timer backs up, or null when no backup is active;
        /// StartReferralBackup sets it, StopReferralBackup and Dispose clear it.
        /// </summary>
        private BaseReferralModel _backupReferral;
        /// <summary>
        /// Set after each successful backup and cleared on stop; within this class it is only used
        /// in log messages.
        /// </summary>
        private DateTime? _nextBackupTime;
        /// <summary>
        /// Description strings of the two backup-cancellation states, matched against
        /// ToDescriptionString of a referral's state. Referrals in these states are uploaded with
        /// the upload flag false and the rest with true, both in UploadIATReferralsAsync and in
        /// BackupReferralAsync.
        /// </summary>
        private readonly static string[] PendingCancellationStates = new string[] { ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.Backup_Pending_Cancellation), ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.Backup_Failed_Cancellation) };
        /// <summary>
        /// Enabled doubles as the backup-active flag read by IsBackingReferral and by
        /// ForceReferralBackup's guard. Elapsed is raised on a thread-pool thread and, with the
        /// default AutoReset, repeats every interval while enabled.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        #endregion

        /// <summary>
        /// Built once in the constructor. Array order is execution order, and the step objects keep
        /// their flags between runs, which is what skipSuccessful and the derived properties below
        /// read.
        /// </summary>
        public SyncStep[] SyncSteps { get; private set; }

        /// <summary>
        /// True while any step's action is running; Sync checks it to refuse a second run on top of
        /// the current one.
        /// </summary>
        public bool IsSyncing { get => SyncSteps.Any(x => x.IsRunning); }

        /// <summary>
        /// Requires every step, including any that a skipConfiguration run did not execute.
        /// </summary>
        public bool IsComplete { get => SyncSteps.All(x => x.IsSuccessful); }

        /// <summary>
        /// Only reports an error once nothing is running; HasError is compared with true, so a null
        /// value counts as no error.
        /// </summary>
        public bool HasSyncError { get => !IsSyncing && SyncSteps.Any(x => x.HasError == true); }

        public bool IsCancellation { get => _cancellationTokenSource.IsCancellationRequested; }

        /// <summary>
        /// Checked in precedence order: a running step wins over an error, and an error wins over
        /// incomplete steps. Example: the fourth step failed and the run stopped, so nothing is
        /// running and one step has an error, giving Error; no step running, none flagged with an
        /// error but at least one not successful gives NeverSynced.
        /// </summary>
        public SyncStateModel SyncState
        {
            get
            {
                if (IsSyncing) { return SyncStateModel.Syncing; }
                if (HasSyncError) { return SyncStateModel.Error; }
                if (!IsComplete) { return SyncStateModel.NeverSynced; }
                return SyncStateModel.Success;
            }
        }

        /// <summary>
        /// Raised with the SyncStep as sender, often from the background task that Sync starts, so
        /// handlers may run off the caller's thread.
        /// </summary>
        public EventHandler OnSyncUpdated { get; set; }

        /// <summary>
        /// False both when no backup is set up and while ForceReferralBackup works, because it
        /// turns the timer off for that time.
        /// </summary>
        public bool IsBackingReferral { get => _timer.Enabled; }

        /// <summary>
        /// Stored in the setting service, and a stored 0 falls back to 900. The setter ignores
        /// values of zero or less and converts seconds to the timer's milliseconds, e.g. 300
        /// becomes 300000, so a running timer picks up the new interval at once.
        /// </summary>
        public int BackupScheduleSeconds
        {
            get
            {
                var result = _settingService.GetSetting<int>("BackupScheduleSeconds", false, DefaultBackupTimeInSeconds.ToString());
                if (result == 0) { result = DefaultBackupTimeInSeconds; }
                return result;
            }
            set
            {
                if (value > 0)
                {
                    _settingService.SetSetting("BackupScheduleSeconds", value, false);
                    Logger.Info(() => $"SyncManager - Set backup schedule to {value} seconds");

                    if (_timer != null)
                    {
                        _timer.Interval = value * 1000;
                    }
                }
            }
        }

        public SyncManager(AuthenticationManager authenticationManager,
                           IConnectivityService connectivityService,
                           ISettingService settingService,
                           HandshakeRepository handshakeRepository,
                           VersionRepository versionRepository,
                           ReferralRepository referralRepository,
                           FacilityRepository facilityRepository,
                           UserRepository userRepository,
                           LovsManager lovsManager,
                           OrganisationRepository organisationRepository,
                           IATReferralManager iATReferralManager,
                           IATReferralsRepository iATReferralsRepository,
                           SupportPlanReviewRepository supportPlanReviewRepository)
        {
            _authenticationManager = authenticationManager;
            _connectivityService = connectivityService;
            _supportPlanReviewRepository = supportPlanReviewRepository;
            _organisationRepository = organisationRepository;
            _versionRepository = versionRepository;
            _referralRepository = referralRepository;
            _handshakeRepository = handshakeRepository;
            _userRepository = userRepository;
            _facilityRepository = facilityRepository;
            _lovsManager = lovsManager;
            _iatReferralManager = iATReferralManager;
            _iatReferralsRepository = iATReferralsRepository;
            _settingService = settingService;

            // Converts the stored seconds to milliseconds, so the default 900 gives 900000. The
            // timer is created disabled; only StartReferralBackup or the finally blocks in
            // ForceReferralBackup turn it on.
            _timer = new((double)BackupScheduleSeconds * 1000);
            // Subscribed once here and removed again in Dispose.
            _timer.Elapsed += TimerEvent;

            // Order works as a dependency chain because Sync stops at the first failure: the
            // profile must verify before configuration runs, and configuration runs before any
            // referral data is fetched. The first step is the only one created as
            // SyncStepTypeModel.Configuration; all the others are Essential.
            SyncSteps = new SyncStep[] {
                new("Verify user account", SyncStepTypeModel.Configuration, FetchProfile),
                new("Configure the app", SyncStepTypeModel.Essential, FetchAssessmentConfigUpdates),
                new("Retrieve organisation details", SyncStepTypeModel.Essential, SyncOrganisationsAsync),
                new("Retrieve user details", SyncStepTypeModel.Essential, SyncOtherUsersAsync),
                new("Retrieve residential facility referrals", SyncStepTypeModel.Essential, SyncClients),
                new("Retrieve IAT assessment referrals", SyncStepTypeModel.Essential, SyncIATReferrals),
                new("Synchronise IAT assessments", SyncStepTypeModel.Essential, UploadIATReferralsAsync),
                new("Retrieve support plan reviews", SyncStepTypeModel.Essential, SyncSupportPlanReviewsAsync)
            };
        }

        /// <summary>
        /// Written by Sync only when every step succeeded, and read by ShouldServerSync for
        /// throttling. When unset, the default is the long date form of
        /// DatetimeHelper.MinDateTimeOffset's date.
        /// </summary>
        public DateTime LastSyncDateTime
        {
            get
            {
                return _settingService.GetSetting<DateTime>("LastSyncDateTime", false, DatetimeHelper.MinDateTimeOffset.Date.ToLongDateString());
            }

            set
            {
                _settingService.SetSetting("LastSyncDateTime", value, false);
            }
        }

        /// <summary>
        /// Passes straight through to the setting service; SyncClients hands it to
        /// ClearUploadReferrals.
        /// </summary>
        public int ExpiryDays
        {
            get
            {
                return _settingService.AssessmentExpiredDays;
            }
            set
            {
                _settingService.AssessmentExpiredDays = value;
            }
        }

        //Count of seconds until next sync
        private int SyncThrottleSeconds { get => _settingService.GetSetting<int>("SyncThrottleTimeInSeconds", false, 60 * 10 + ""); }

        #region Methods
        /// <summary>
        /// force skips every check. A stored throttle above 600 seconds is written back as 600, and
        /// since the property re-reads the setting, the next line already sees 600. With a positive
        /// throttle the sync runs only once LastSyncDateTime plus the throttle is earlier than now:
        /// a last sync at 10:00 with 600 seconds gives false at 10:05 and true at 10:11. A throttle
        /// of zero or less always allows a sync.
        /// </summary>
        private bool ShouldServerSync(bool force = false)
        {
            if(force){ return true; }
            if (SyncThrottleSeconds > 10 * 60) { _settingService.SetSetting("SyncThrottleTimeInSeconds", 10 * 60, false); }
            if (SyncThrottleSeconds >= 1)
            {
                return LastSyncDateTime.AddSeconds(SyncThrottleSeconds) < DatetimeHelper.GetCurrentDateTime;
            }
            return true;
        }

        /// <summary>
        /// Cancellation is cooperative: the running step sees it only through the token it was
        /// given, and Sync's loop checks it before each next step. A call when no sync runs, or
        /// after a cancel was already requested, does nothing.
        /// </summary>
        public void CancelSyncInProgress()
        {
            if (IsSyncing && !_cancellationTokenSource.IsCancellationRequested)
            {
                Logger.Debug("Stopping sync in progress");
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Returns without work when a sync is already running, or when the throttle has not
        /// elapsed and force is false; force bypasses only the throttle. skipSuccessful reruns only
        /// steps not yet successful. skipConfiguration still resets configuration steps but does
        /// not run them.
        /// </summary>
        public async Task Sync(bool skipSuccessful = false, bool skipConfiguration = false, bool force = false)
        {
            if (IsSyncing || !ShouldServerSync(force)) { return; }
            // TryReset only succeeds on a source that has not been cancelled. After a cancelled
            // run the old source is disposed and replaced, so the new run starts with a token that
            // is not cancelled.
            if (!_cancellationTokenSource.TryReset())
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new();
            }

            // ToList fixes the chosen steps before Reset changes them, so both loops below work on
            // the same set the filter picked.
            var steps = (!skipSuccessful ? SyncSteps : SyncSteps.Where(x => !x.IsSuccessful)).ToList();
            foreach (var step in steps)
            {
                step.Reset();
                // Raised once per reset step so listeners can redraw each one before any step
                // runs.
                OnSyncUpdated?.Invoke(step, EventArgs.Empty);
            }

            Logger.Debug($"Sync steps found: { steps.Count() }");
            // The steps run on a thread-pool task, and the await resumes without the caller's
            // context. If the token is already cancelled when Task.Run would start the delegate,
            // the task is cancelled and the await throws an OperationCanceledException instead of
            // returning.
            await Task.Run(async () =>
            {
                foreach (var step in !skipConfiguration ? steps : steps.Where(x => !x.IsConfiguration))
                {
                    // Checked only between steps; a step that is already running ends on its own
                    // terms.
                    if (_cancellationTokenSource.IsCancellationRequested) { break; }

                    Logger.Debug(() => "Executing step - " + step.Message);

                    // IsSyncing and SyncState read IsRunning, so it is set before the action and
                    // cleared right after it. The action receives the step so it can set Message
                    // and IsSuccessful itself.
                    step.IsRunning = true;
                    step.IsWaiting = false;
                    OnSyncUpdated?.Invoke(step, EventArgs.Empty);

                    // Each action in SyncSteps wraps its work in a catch-all and reports failure
                    // through step.IsSuccessful, which is how this loop learns the result.
                    await step.Action(_cancellationTokenSource.Token, step);

                    step.IsRunning = false;

                    Logger.Debug(() => "Sync Completed step - " + step.Message + ".");

                    OnSyncUpdated?.Invoke(step, EventArgs.Empty);
                    // A failed step ends the run, and the later steps keep the state Reset gave
                    // them.
                    if (!step.IsSuccessful)
                    {
                        Logger.Info("Breaking as the step failed.");
                        break;
                    }
                }

                // Checks every step, not only the ones run in this pass, so with skipSuccessful
                // earlier successes count toward the result. Only then does the throttle clock
                // move forward.
                if (SyncSteps.All(x => x.IsSuccessful))
                {
                    LastSyncDateTime = DatetimeHelper.GetCurrentDateTime;
                }
            },
            _cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Run a background sync on a referral if the referral client has changed
        /// </summary>
        public void StartReferralBackup(BaseReferralModel referral, EventHandler<bool> onCompleted)
        {
            // Calling again for the referral already being backed up, while the timer runs, does
            // nothing, so its handler is not attached twice. For a different referral the target
            // is switched and the timer keeps running; handlers added for the earlier referral
            // stay attached until StopReferralBackup removes them.
            if (_timer.Enabled && _backupReferral == referral)
            {
                Logger.Info(() => "Background Sync - Backup timer already running.");
                return;
            }
            _backupReferral = referral;
            // Removing before adding keeps a handler from being subscribed twice when the same
            // delegate is passed again.
            _onReferralBackupCompleted -= onCompleted;
            _onReferralBackupCompleted += onCompleted;
            // The first backup happens one full interval after this, not immediately.
            _timer.Enabled = true;
        }

        /// <summary>
        /// Removes a current referral from the background sync task
        /// </summary>
        public async Task StopReferralBackup(EventHandler<bool> onCompleted)
        {
            // Only a ReferralModel gets a last backup before stopping; an IAT referral is not
            // uploaded here. ForceReferralBackup still skips it if the timer is already off or
            // another of its guards applies.
            if (_backupReferral is ReferralModel)
            {
                await ForceReferralBackup();
            }
            _onReferralBackupCompleted -= onCompleted;
            _nextBackupTime = null;
            // The timer is turned off after the final backup because that backup's finally block
            // may have turned it back on.
            _timer.Enabled = false;
            _backupReferral = null;
            Logger.Info(() => "Background sync - Stop timer");
        }

        public async Task ForceReferralBackup()
        {
            // Skips when no backup is active, the device is offline, the client was not delivered
            // or the referral was reassigned. The timer check also makes a call that arrives while
            // another backup is under way return early, because the timer is off for that whole
            // time.
            if(!_timer.Enabled || _backupReferral == null || !_connectivityService.HasInternet || _backupReferral.StatusReason == ReferralStatusReasonModel.ClientNotDelivered || _backupReferral.IsReassigned) { return; }
            
            // Turning the timer off first stops further ticks from starting a second backup of the
            // same referral while this one awaits.
            _timer.Enabled = false;

            // Any referral that is not a ReferralModel takes the default branch and is treated as
            // an IATReferralModel.
            switch (_backupReferral)
            {
                case ReferralModel anaccReferral:
                    try
                    {
                        // Only a dirty assessment is saved and uploaded; a clean one passes
                        // straight to the finally block, which turns the timer back on.
                        if (anaccReferral.Assessment?.IsDirty ?? false)
                        {

                            // Self-referred referrals have their care type updated before the
                            // save, so both the stored copy and the uploaded copy carry it.
                            if (anaccReferral.IsSelfReferred)
                            {
                                anaccReferral.UpdateCareType();
                            }

                            // The local save comes before the upload, so the device copy is
                            // current even when the upload reports failure. RunBackupAsync turns
                            // upload exceptions into a false result rather than throwing.
                            anaccReferral.LastViewed = DatetimeHelper.GetCurrentDateTime;
                            await _referralRepository.UpdateReferralAsync(anaccReferral);
                            await RunBackupAsync(anaccReferral);
                            // Re-enabling the timer in the finally block restarts its countdown.
                            // With the default 900 seconds, a backup finishing at 10:00 is next
                            // attempted around 10:15, the time logged here.
                            _nextBackupTime = DatetimeHelper.GetCurrentDateTime.AddSeconds(BackupScheduleSeconds);
                            Logger.Info(() => "Background sync - Finished task successfully at " + DatetimeHelper.GetCurrentDateTime.ToString("hh:mm.ss") + ", next task should be at " + _nextBackupTime?.ToString("hh:mm.ss"));
                        }
                    }
                    finally
                    {
                        // The timer is re-enabled even when the update or upload throws. The
                        // exception still propagates after this. With no assessment the timer
                        // stays off until StartReferralBackup runs again. It is left as it is when
                        // the backup was stopped or moved to another referral meanwhile.
                        if (_backupReferral == anaccReferral)
                        {
                            _timer.Enabled = (anaccReferral.Assessment != null);
                        }
                    }
                    break;
                default:
                    // The as-cast yields null for any other type; the null checks below then skip
                    // the upload and leave the timer off.
                    var iatReferral = _backupReferral as IATReferralModel;
                    try
                    {
                        // Unlike the ReferralModel branch, dirtiness is read from the referral
                        // itself, and the user's upload permission is checked before saving.
                        if ((iatReferral?.IsDirty ?? false) && iatReferral.IsUploadAllowed(_authenticationManager.User))
                        {
                            iatReferral.LastViewed = DatetimeHelper.GetCurrentDateTime;
                            await _iatReferralsRepository.UpdateReferralAsync(iatReferral, false);
                            await RunBackupAsync(iatReferral);
                            _nextBackupTime = DatetimeHelper.GetCurrentDateTime.AddSeconds(BackupScheduleSeconds);
                            Logger.Info(() => "Background sync - Finished task successfully at " + DatetimeHelper.GetCurrentDateTime.ToString("hh:mm.ss") + ", next task should be at " + _nextBackupTime?.ToString("hh:mm.ss"));
                        }
                    }
                    finally
                    {
                        if (_backupReferral == iatReferral)
                        {
                            // The timer restarts only when the referral still has an assessment.
                            _timer.Enabled = (iatReferral?.Assessment != null);
                        }
                    }

                    break;
            }

        }

        /// <summary>
        /// Elapsed handlers must return void, so this is async void. It runs on a thread-pool
        /// thread, so an exception from the backup is logged here rather than left unhandled.
        /// </summary>
        private async void TimerEvent(object? source, ElapsedEventArgs? e)
        {
            Logger.Info(() => $"Event Raised at {e?.SignalTime:HH:mm:ss.fff} - Ignoring: {_timer.Enabled}");
            try
            {
                // A System.Timers.Timer can raise Elapsed after being disabled when a tick was
                // already queued; the Enabled check in ForceReferralBackup drops such late ticks.
                await ForceReferralBackup();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type. Anything that is not a ReferralModel is cast with as,
        /// and the IAT overload treats a null result as not allowed to upload, so onCompleted
        /// receives false.
        /// </summary>
        public async Task RunBackupAsync(BaseReferralModel referral, Action<bool>? onCompleted = null)
        {
            if (referral is ReferralModel anaccReferral)
            {
                await RunBackupAsync(anaccReferral, onCompleted);
            }
            else
            {
                await RunBackupAsync(referral as IATReferralModel, onCompleted);
            }
        }

        /// <summary>
        /// Does nothing, with no callback, when the referral or its assessment data is missing.
        /// Otherwise both the class-wide handler and onCompleted receive a result: false when the
        /// user lacks the backup capability or the referral or client is unmatched, false when the
        /// upload throws, and the repository's result in all other cases. The handler fires for
        /// whatever referral is passed, not only the one the timer tracks.
        /// </summary>
        private async Task RunBackupAsync(ReferralModel referral, Action<bool>? onCompleted = null)
        {
            Logger.Info(() => "Background sync - Fired at " + DatetimeHelper.GetCurrentDateTime.ToString("hh:mm.ss"));
            if (referral?.Assessment?.Assessment != null)
            {
                if (_authenticationManager.User.CanRfaReferralBackup && !referral.IsUnmatched && !referral.IsUnmatchedClient)
                {
                    var result = true;
                    try
                    {
                        result = await _referralRepository.UploadReferralAsync(_authenticationManager.User, referral, true, false);
                    }
                    catch (Exception)
                    {
                        result = false;
                    }
                    finally
                    {
                        _onReferralBackupCompleted?.Invoke(this, result);
                        onCompleted?.Invoke(result);
                    }
                }
                else
                {
                    _onReferralBackupCompleted?.Invoke(this, false);
                    onCompleted?.Invoke(false);
                }
            }
        }

        /// <summary>
        /// A null user, a missing permission or a referral that may not be uploaded reports false
        /// to onCompleted only; the class-wide handler is raised only after an upload attempt.
        /// </summary>
        private async Task RunBackupAsync(IATReferralModel referral, Action<bool>? onCompleted = null)
        {
            Logger.Info(() => "Background sync - Fired at " + DatetimeHelper.GetCurrentDateTime.ToString("hh:mm.ss"));
            if (_authenticationManager.User?.CanIatReferralBackup ?? false)
            {
                if (referral?.IsUploadAllowed(_authenticationManager.User) ?? false)
                {
                    var result = true;
                    try
                    {
                        // A fresh token source is used here, so cancelling a running Sync does not
                        // stop this upload.
                        result = await BackupReferralAsync(referral, new CancellationTokenSource());
                    }
                    catch (Exception)
                    {
                        result = false;
                    }
                    finally
                    {
                        _onReferralBackupCompleted?.Invoke(this, result);
                        onCompleted?.Invoke(result);
                    }
                }
                else
                {
                    onCompleted?.Invoke(false);
                }
            }
            else
            {
                onCompleted?.Invoke(false);
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Used for progress text while a step runs, so listeners see each message as soon as it is
        /// set; the catch blocks set Message directly and raise the event once at the end.
        /// </summary>
        private void UpdateMessage(SyncStep step, string message)
        {
            step.Message = message;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// Three checks run in order, each gating the next: download assessment configurations,
        /// sync lists of values for the active versions, then EnsureUnmatchFacilityExistsAsync.
        /// FetchAssessmentVersionsAsync swallows its own exceptions, so the typed catches below
        /// only see failures from the LOV sync or the facility call.
        /// </summary>
        private async Task FetchAssessmentConfigUpdates(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                if (!await FetchAssessmentVersionsAsync())
                {
                    step.IsSuccessful = false;
                    UpdateMessage(step, "Setting up the app: Failed to fetch assessment versions");
                    return;
                }

                if (await SyncLovsAsync())
                {
                    var success = await _facilityRepository.EnsureUnmatchFacilityExistsAsync();
                    step.IsSuccessful = success;
                }
                else
                {
                    step.IsSuccessful = false;
                }

                UpdateMessage(step, step.IsSuccessful ? "Setting up the app: Assessment configuration complete" : "Setting up the app: Prerequisite check failed");
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Setting up the app: Problem checking config, please ensure you are online for this step.";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Setting up the app: Problem authenticating/authorising to the service to checking config.";
            }
            catch (AggregateException ae)
            {
                var response = "Setting up the app: Problem checking config:";
                Logger.Exception(ae);
                step.Message = response + "- ".ConcatenateValues(ae.InnerExceptions?.Select(e => e.Message));
            }
            catch (Exception e)
            {
                Logger.Error(e.Message + " - " + e.StackTrace);
                step.Message = "Setting up the app: Problem checking config - " + e.Message;
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// Succeeds only when the service returns a user who is a valid assessor. That user is
        /// stored locally first, and the authentication manager is refreshed afterwards.
        /// </summary>
        private async Task FetchProfile(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                (var retrievedUser, var roleValidationMessage) = await _authenticationManager.RefreshUserProfileAndValidateRoles();

                if (retrievedUser != null)
                {
                    if (retrievedUser.IsValidAssessor)
                    {
                        await _userRepository.AddOrUpdateUserAsync(retrievedUser);

                        await _authenticationManager.RefreshUserAsync();

                        step.Message = "User account verified, welcome " + retrievedUser.FirstName;
                        step.IsSuccessful = true;
                        return;
                    }
                    else
                    {
                        // A returned user who is not a valid assessor gets the role validation
                        // text from the refresh call added to the message.
                        step.Message = "User account issue: " + retrievedUser.FirstName + ". " + roleValidationMessage;
                    }
                }
                else
                {
                    step.Message = "User account could not be verified: please ensure you are online and try to launch the app again";
                }
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "User account issue: your profile could not be confirmed with ANACC role";
            }
            catch (NotConnectedException)
            {
                step.Message = "User account could not be verified: please ensure you are online for this step";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "User account issue: Problem authenticating/authorising to the service to check user profile.";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "User account could not be verified: Problem verifying user profile - " + e.Message;
            }

            // Every failure path falls through to here. The success path returns early and relies
            // on Sync raising OnSyncUpdated after the step.
            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// The step's success is whatever the repository sync returns, and the message is updated
        /// even when that is false. This is the only step here that passes the sync token on to its
        /// repository.
        /// </summary>
        private async Task SyncIATReferrals(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                var success = await _iatReferralsRepository.SyncAsync(cancellationToken);

                UpdateMessage(step, "Retrieved initial IAT assessments");
                step.IsSuccessful = success;
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Not connected: Could not retrieve IAT assessments";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Unauthorised: Could not retrieve IAT assessments";
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "Invalid Role: Could not retrieve IAT assessments";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "An error occured: Could not retrieve IAT assessments";
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// Public, with a nullable step, so it can run outside Sync; with a null step no result is
        /// reported, though exceptions are still caught. Pending referrals are split by state:
        /// those in a cancellation state are uploaded first with the flag false, the rest with
        /// true. Each batch is waited on with Task.WaitAll, which blocks the calling thread.
        /// </summary>
        public async Task UploadIATReferralsAsync(CancellationToken cancellationToken, SyncStep? step)
        {
            string errMsg;
            try
            {
                // A null list from the repository becomes an empty one, so nothing is uploaded and
                // the step still succeeds.
                var pendingReferrals = (await _iatReferralsRepository
                                                    .GetReferralsPendingBackupAsync())
                                                   ?.ToList()
                                                   ?? new List<IATReferralModel>();

                // Without the IAT backup capability nothing is uploaded, and the step is still
                // marked successful below.
                if (pendingReferrals.Any() && _authenticationManager.User.CanIatReferralBackup)
                {
                    // This token source is separate from the sync token, so CancelSyncInProgress
                    // does not stop these uploads.
                    var uploadCancellationTokenSource = new CancellationTokenSource();

                    var bulkUpdateState = pendingReferrals.Where(x => PendingCancellationStates.Contains(x.State.ToDescriptionString())).ToList();
                    var singleUpdateState = pendingReferrals.Where(x => !PendingCancellationStates.Contains(x.State.ToDescriptionString())).ToList();

                    // Failures in the cancellation batch are logged and swallowed so the remaining
                    // referrals still upload; failures in the second batch reach the outer
                    // catches.
                    try
                    {
                        if (bulkUpdateState.Any())
                        {
                            Task.WaitAll(_iatReferralManager.UploadIATReferralDetails(uploadCancellationTokenSource, false, bulkUpdateState.ToArray()).Select(x => x.Worker).ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(e);
                    }

                    if (singleUpdateState.Any())
                    {
                        // Task.WaitAll wraps worker failures in an AggregateException, which only
                        // the final catch-all matches. The typed catches see only exceptions
                        // thrown before the workers are returned.
                        Task.WaitAll(_iatReferralManager.UploadIATReferralDetails(uploadCancellationTokenSource, true, singleUpdateState.ToArray()).Select(x => x.Worker).ToArray());
                    }
                }

                if (step != null)
                {
                    UpdateMessage(step, "Referrals synchronised - " + DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime.ToString("dd MMM yyyy h:mm tt"));
                    // The step succeeds whenever no exception escaped; the per-referral
                    // IsSuccessful results of the workers are not read here.
                    step.IsSuccessful = true;
                }

                return;
            }
            catch (NotConnectedException)
            {
                errMsg = "Not connected: Could not synchronise IAT assessments";
            }
            catch (ServiceUnauthorisedException)
            {
                errMsg = "Unauthorised: Could not synchronise IAT assessments";
            }
            catch (InvalidUserRoleException)
            {
                errMsg = "Invalid Role: Could not synchronise IAT assessments";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                errMsg = "An error occured: Could not synchronise IAT assessments";
            }

            if (step != null)
            {
                step.Message = errMsg;
                step.IsSuccessful = false;
                OnSyncUpdated?.Invoke(step, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Follows the pattern shared by the step actions: typed service exceptions map to fixed
        /// messages, only unexpected exceptions are logged, and every failure falls through to the
        /// common lines at the end.
        /// </summary>
        private async Task SyncOrganisationsAsync(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                var success = await _organisationRepository.SyncAsync();

                UpdateMessage(step, "Retrieved organisations");
                step.IsSuccessful = success;
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Not connected: Could not retrieve organisations";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Unauthorised: Could not retrieve organsiations";
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "Invalid Role: Could not retrieve organisations";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "An error occured: Could not retrieve organisations";
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// Runs a fixed sequence within one action. It performs the handshake, refreshes the user's
        /// capabilities from it and removes assessments pending delete. It downloads referrals when
        /// CanDownloadRfaAssessments allows, clears uploaded referrals using ExpiryDays and removes
        /// referrals pending delete. Last, it uploads rejected referrals. Any exception stops the
        /// rest of the sequence.
        /// </summary>
        private async Task SyncClients(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                UpdateMessage(step, "Handshaking...");
                if (!await _handshakeRepository.PerformHandshakeAsync())
                {
                    // A failed handshake returns without raising OnSyncUpdated; Sync's loop
                    // reports the step afterwards.
                    step.Message = "Handshaking failed.";
                    step.IsSuccessful = false;
                    return;
                }

                var user = _authenticationManager.User;

                // Capabilities are refreshed before CanDownloadRfaAssessments is read below.
                await user.RefreshCapabilitiesAsync(_handshakeRepository);

                UpdateMessage(step, "Removing pending assessments...");
                await _referralRepository.RemoveAssessmentsPendingDeleteAsync(user);

                if (user.CanDownloadRfaAssessments)
                {
                    UpdateMessage(step, "Synchronising referrals...");
                    await _referralRepository.SyncReferralsByClientAsync(user);
                }

                UpdateMessage(step, "Clearing uploaded referrals...");
                await _referralRepository.ClearUploadReferrals(ExpiryDays);

                UpdateMessage(step, "Removing pending referrals...");
                await _referralRepository.RemoveReferralsPendingDeleteAsync(user);

                UpdateMessage(step, "Uploading rejected referrals...");
                await _referralRepository.UploadRejectedReferralsAsync(user, true);

                UpdateMessage(step, "Retrieved initial Facilty referrals");
                step.IsSuccessful = true;
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Not connected: Could not retrieve referrals";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Unauthorised: Could not retrieve referrals";
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "Invalid Role: Could not retrieve referrals";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "An error occured: Could not retrieve referrals";
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// The step's success is the boolean returned by the repository for the current user.
        /// </summary>
        private async Task SyncOtherUsersAsync(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                var user = _authenticationManager.User;

                var success = await _userRepository.GetOtherUsersAsync(user);

                UpdateMessage(step, "Retrieved triage users");
                step.IsSuccessful = success;
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Not connected: Could not retrieve users";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Unauthorised: Could not retrieve users";
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "Invalid Role: Could not retrieve users";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "An error occured: Could not retrieve users";
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// Succeeds whenever the download call does not throw.
        /// </summary>
        private async Task SyncSupportPlanReviewsAsync(CancellationToken cancellationToken, SyncStep step)
        {
            try
            {
                await _supportPlanReviewRepository.GetCurrentReviewsFromServerAsync(_authenticationManager.User.LoginId);

                UpdateMessage(step, "Retrieved support plan reviews");
                step.IsSuccessful = true;
                return;
            }
            catch (NotConnectedException)
            {
                step.Message = "Not connected: Could not retrieve support plan reviews";
            }
            catch (ServiceUnauthorisedException)
            {
                step.Message = "Unauthorised: Could not retrieve support plan reviews";
            }
            catch (InvalidUserRoleException)
            {
                step.Message = "Invalid Role: Could not retrieve support plan reviews";
            }
            catch (Exception e)
            {
                Logger.Log(Core.Log.LogLevel.Error, e.Message + " - " + e.StackTrace);
                step.Message = "An error occured: Could not retrieve support plan reviews";
            }

            step.IsSuccessful = false;
            OnSyncUpdated?.Invoke(step, EventArgs.Empty);
        }

        /// <summary>
        /// Fetch assessment versions and download if there is changes Generally will need to run before referrals can be processed
        /// </summary>
        private async Task<bool> FetchAssessmentVersionsAsync()
        {
            try
            {
                await _versionRepository.DownloadConfigurationsAsync();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Requires the latest LOV verison info in the database
        /// </summary>
        private async Task<bool> SyncLovsAsync()
        {
            var lovVersions = await _versionRepository.GetActiveLovVersions();
            return await _lovsManager.SyncAsync(lovVersions);
        }

        /// <summary>
        /// Uploads changes to a referral details
        /// </summary>
        public async Task<bool> BackupReferralAsync(IATReferralModel referral, CancellationTokenSource cancellationToken)
        {
            var syncInfo = _iatReferralManager.UploadIATReferralDetails(cancellationToken, !PendingCancellationStates.Contains(referral.State.ToDescriptionString()), referral).First();
            await syncInfo.Worker;
            var response = syncInfo.IsSuccessful;

            _iatReferralManager.ClearIATReferralDetails(referral, true);
            return response;
        }

        /// <summary>
        /// Upload all referrals pending backup,
        /// </summary>
        public async Task UploadPendingBackupReferralsAsync(CancellationTokenSource cancellationToken)
        {
            // Does nothing without the IAT backup capability. Otherwise uploads one referral at a
            // time, skipping unmatched referrals or clients, and discards each upload's result.
            if (_authenticationManager.User.CanIatReferralBackup)
            {
                var referrals = await _iatReferralsRepository.GetReferralsPendingBackupAsync();
                foreach (var referral in referrals)
                {
                    if ((referral.IsUnmatched || referral.IsUnmatchedClient)) { continue; }
                    await BackupReferralAsync(referral, cancellationToken);
                }
            }
        }

        /// <summary>
        /// True when the repository returns at least one pending referral for that id; a null
        /// result counts as none.
        /// </summary>
        public async Task<bool> IsPendingBackupReferralsAsync(BaseReferralModel referral)
        {
            var referrals = await _iatReferralsRepository.GetReferralsPendingBackupAsync(referral.Id);
            return referrals?.FirstOrDefault() != null;
        }

        /// <summary>
        /// Checked in precedence order: waiting, then syncing, then success, otherwise error. With
        /// no tracked details, including for a null referral, it reports NeverSynced.
        /// </summary>
        public SyncStateModel BackupReferralState(BaseReferralModel? referral)
        {
            var detailStatus = _iatReferralManager.GetIATReferralDetailsStatus(referral?.Id, true);

            if (detailStatus != null)
            {
                if (detailStatus.IsWaiting) { return SyncStateModel.Waiting; }
                if (detailStatus.IsSyncing) { return SyncStateModel.Syncing; }
                if (detailStatus.IsSuccessful) { return SyncStateModel.Success; }
                if (!detailStatus.IsSuccessful) { return SyncStateModel.Error; }
            }
            return SyncStateModel.NeverSynced;
        }

        public void Dispose()
        {
            // A backup still under way then leaves the disposed timer alone.
            _backupReferral = null;
            // Unhooking comes before disposing the timer so that later ticks no longer reach
            // TimerEvent.
            _timer.Elapsed -= TimerEvent;
            _timer.Dispose();
            _cancellationTokenSource.Dispose();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
