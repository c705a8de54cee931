/*
 * Drives the sync manager against the in-process stub server, whose store is reached through
 * TestApp.ServerGet. Each test signs in first and hooks Record onto OnSyncUpdated, which queues
 * every step update with its running flag at that moment. Ran turns those updates into step names
 * by each step's position in SyncSteps. Entries in the server store's FailingPaths make individual
 * endpoints fail, and DisposeAsync clears them. Because app and server state carry over between
 * tests, many tests begin with FullSyncAsync to reach a known, successful sync and an empty update
 * queue.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Stubs.Server;
using Toolbox.Mobile.Assessments.Managers;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Review;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services.Interfaces;

namespace Program.Tests;

public class SyncTests : IAsyncLifetime
{
    private readonly SyncManager _sync = TestApp.Get<SyncManager>();
    private readonly ISettingService _settings = TestApp.Get<ISettingService>();
    private readonly IPersistenceService _persistence = TestApp.Get<IPersistenceService>();
    private readonly SyncStore _store = TestApp.ServerGet<SyncStore>();
    /// <summary>
    /// A concurrent queue, so updates can be added from whatever thread raises them while the test
    /// reads the queue.
    /// </summary>
    private readonly ConcurrentQueue<(SyncStep Step, bool IsRunning)> _updates = new();

    /// <summary>
    /// The names must match SyncSteps in count and order, because Ran looks a name up by the step's
    /// index. A step missing from SyncSteps gives index -1, and the lookup would then throw.
    /// </summary>
    private static readonly string[] Steps = ["Verify user account", "Configure the app", "Retrieve organisation details", "Retrieve user details",
                                              "Retrieve residential facility referrals", "Retrieve IAT assessment referrals", "Synchronise IAT assessments",
                                              "Retrieve support plan reviews"];

    public async Task InitializeAsync()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        _sync.OnSyncUpdated = Record;
    }

    /// <summary>
    /// The running flag is copied into the tuple because the same step object changes later in the
    /// sync.
    /// </summary>
    private void Record(object step, EventArgs _) => _updates.Enqueue(((SyncStep)step, ((SyncStep)step).IsRunning));

    public Task DisposeAsync()
    {
        _sync.OnSyncUpdated = null;
        _store.FailingPaths.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The steps run in this sync: those reported as running.
    /// </summary>
    private string[] Ran() => _updates.Where(x => x.IsRunning).Select(x => Steps[Array.IndexOf(_sync.SyncSteps, x.Step)]).Distinct().ToArray();

    /// <summary>
    /// Forces a sync and fails with every step's message joined if the sync did not succeed. It
    /// then empties the queue, so a test sees only the updates of the syncs that follow.
    /// </summary>
    private async Task FullSyncAsync()
    {
        await _sync.Sync(force: true);
        Assert.True(_sync.SyncState == SyncStateModel.Success, string.Join(" / ", _sync.SyncSteps.Select(x => x.Message)));
        _updates.Clear();
    }

    [Fact]
    public async Task A_full_sync_runs_every_step_in_order_and_leaves_the_data_on_the_device()
    {
        // Taken before the sync, so the last sync time can be checked to lie between this moment
        // and the end of the sync.
        var before = DateTime.Now;

        await _sync.Sync(force: true);

        // Equality with the full list shows that every step reported running, once each and in
        // order.
        Assert.Equal(Steps, Ran());
        Assert.All(_sync.SyncSteps, x => Assert.False(x.HasError));
        Assert.Equal(SyncStateModel.Success, _sync.SyncState);
        Assert.True(_sync.IsComplete);
        Assert.False(_sync.HasSyncError);
        Assert.InRange(_sync.LastSyncDateTime, before, DateTime.Now);
        Assert.StartsWith("User account verified, welcome Alex", _sync.SyncSteps[0].Message);

        // The signed-in user, with the capabilities of the handshake.
        var user = TestApp.Get<AuthenticationManager>().User;
        // The login id and the user id both come from the stub server's assessor account.
        Assert.Equal(("assessor", "assessor"), (user.LoginId, user.Id));
        Assert.True(user.CanDownloadRfaAssessments && user.CanRfaReferralBackup && user.CanDownloadIatAssessments && user.CanIatReferralBackup);
        Assert.Equal("assessor", _settings.LoginId);

        // The organisation, its other users, the unmatched facility and the user's own residential referrals.
        Assert.True(_persistence.Exists("organisations/organisations"));
        Assert.True(_persistence.Exists("other-users/others"));
        Assert.True(_persistence.Exists("facilities/unmatched"));
        Assert.True(_persistence.Exists("residential-referrals/RR-1"));
        Assert.False(_persistence.Exists("residential-referrals/RR-2"));

        // The IAT referral assigned to the user, with its current review.
        var review = (await TestApp.Get<IATReferralsRepository>().GetAsync("R-SAMPLE-1")).Assessment.SupportPlanReview;
        Assert.Equal((ReviewStatusTypeModel.InProgress, ReviewPriorityTypeModel.Urgent, "Carer unwell"), (review.Status, review.Priority, review.RequestDetail.AttentionReason));
    }

    [Fact]
    public async Task A_step_the_server_fails_stops_the_ones_after_it_and_a_rerun_of_the_unsuccessful_ones_completes_the_sync()
    {
        await FullSyncAsync();
        var lastSync = _sync.LastSyncDateTime;
        // The organisations endpoint serves the third step, Retrieve organisation details, at
        // index 2.
        _store.FailingPaths["/api/organisations"] = true;

        await _sync.Sync(force: true);

        // The first three steps ran and the third failed, so steps from index 3 onward never start
        // and stay waiting.
        Assert.Equal(Steps[..3], Ran());
        Assert.True(_sync.SyncSteps[2].HasError);
        Assert.All(_sync.SyncSteps[3..], x => Assert.True(x.IsWaiting));
        Assert.Equal(SyncStateModel.Error, _sync.SyncState);
        Assert.True(_sync.HasSyncError);
        // A failed sync keeps the earlier last sync time.
        Assert.Equal(lastSync, _sync.LastSyncDateTime);

        _store.FailingPaths.Clear();
        _updates.Clear();
        // skipSuccessful runs again only from the failed step, so Steps[2..] are reported and the
        // first two are not.
        await _sync.Sync(skipSuccessful: true, force: true);

        Assert.Equal(Steps[2..], Ran());
        Assert.Equal(SyncStateModel.Success, _sync.SyncState);
        Assert.True(_sync.LastSyncDateTime > lastSync);
    }

    [Fact]
    public async Task A_profile_that_cannot_be_had_or_is_no_assessor_fails_the_first_step()
    {
        // A failing profile endpoint stops the sync at the first step.
        _store.FailingPaths["/api/users/profile"] = true;
        await _sync.Sync(force: true);
        Assert.Equal(Steps[..1], Ran());
        Assert.StartsWith("User account could not be verified", _sync.SyncSteps[0].Message);

        _store.FailingPaths.Clear();
        var roles = _store.Users["assessor"]["Roles"];
        // Roles are swapped for one that is not an assessor role and put back in the finally
        // block, so that later tests sign in as an assessor again.
        _store.Users["assessor"]["Roles"] = new JsonArray("IAT Triage");
        try
        {
            await _sync.Sync(force: true);
        }
        finally
        {
            _store.Users["assessor"]["Roles"] = roles;
        }
        Assert.Equal(SyncStateModel.Error, _sync.SyncState);
        Assert.Equal("User account issue: Alex. The account holds no assessor role.", _sync.SyncSteps[0].Message);
    }

    [Fact]
    public async Task A_second_sync_inside_the_throttle_does_nothing_unless_forced()
    {
        await FullSyncAsync();
        var lastSync = _sync.LastSyncDateTime;

        // A throttle past ten minutes is brought back to ten.
        _settings.SetSetting("SyncThrottleTimeInSeconds", 3600, false);
        // Inside the throttle, an unforced sync reports no step and leaves the last sync time
        // alone.
        await _sync.Sync();
        Assert.Empty(_updates);
        Assert.Equal(lastSync, _sync.LastSyncDateTime);
        // The 3600 stored above now reads as 600, the ten-minute cap.
        Assert.Equal(600, _settings.GetSetting<int>("SyncThrottleTimeInSeconds", false, null));

        // force bypasses the throttle.
        await _sync.Sync(force: true);
        Assert.Equal(Steps, Ran());
        Assert.True(_sync.LastSyncDateTime > lastSync);

        // No throttle: a sync runs at once.
        _settings.SetSetting("SyncThrottleTimeInSeconds", 0, false);
        _updates.Clear();
        await _sync.Sync();
        Assert.Equal(Steps, Ran());
    }

    [Fact]
    public async Task A_sync_skipping_configuration_or_cancelled_leaves_the_app_never_synced()
    {
        await FullSyncAsync();
        var lastSync = _sync.LastSyncDateTime;

        // Skipping configuration leaves step 0 waiting, so the state is NeverSynced even though
        // the other seven steps ran. The last sync time is also unchanged.
        await _sync.Sync(skipConfiguration: true, force: true);
        Assert.Equal(Steps[1..], Ran());
        Assert.True(_sync.SyncSteps[0].IsWaiting);
        Assert.Equal(SyncStateModel.NeverSynced, _sync.SyncState);
        Assert.Equal(lastSync, _sync.LastSyncDateTime);

        // Cancelled while the first step runs: the steps after it wait.
        _updates.Clear();
        // Cancels on the first running update. That is step 0, so only the first step is reported
        // as running.
        _sync.OnSyncUpdated = (step, _) =>
        {
            Record(step, EventArgs.Empty);
            if (((SyncStep)step).IsRunning)
            {
                _sync.CancelSyncInProgress();
            }
        };
        await _sync.Sync(force: true);
        Assert.Equal(Steps[..1], Ran());
        Assert.True(_sync.IsCancellation);
        Assert.All(_sync.SyncSteps[1..], x => Assert.True(x.IsWaiting));
        Assert.Equal(SyncStateModel.NeverSynced, _sync.SyncState);

        // The next sync starts afresh.
        _sync.OnSyncUpdated = Record;
        // The full sync also leaves the app synced for the tests that follow.
        await FullSyncAsync();
    }

    [Fact]
    public void The_expiry_days_and_the_backup_schedule_are_kept_in_the_settings()
    {
        // ExpiryDays is stored as the setting AssessmentExpiredDays.
        _sync.ExpiryDays = 12;
        Assert.Equal(12, _settings.AssessmentExpiredDays);

        _sync.BackupScheduleSeconds = 30;
        // A zero schedule is ignored through the property, so the 30 set before is kept.
        _sync.BackupScheduleSeconds = 0;
        Assert.Equal(30, _sync.BackupScheduleSeconds);
        // A zero written straight to the setting reads back through the property as the default
        // schedule.
        _settings.SetSetting("BackupScheduleSeconds", 0, false);
        Assert.Equal(SyncManager.DefaultBackupTimeInSeconds, _sync.BackupScheduleSeconds);
    }

    /// <summary>
    /// A self-referred referral whose assessment, of type UA, is marked dirty, so a backup has a
    /// change to upload.
    /// </summary>
    private static ReferralModel Referral(string id) => new()
    {
        Id = id,
        AssessorId = "assessor",
        IsSelfReferred = true,
        CareType = "New",
        Assessment = new EpisodeAssessmentModel { Assessment = new AssessmentModel { Id = "A-" + id, AssessmentType = "UA", IsDirty = true } }
    };

    [Fact]
    public async Task A_started_backup_uploads_a_changed_referral_and_stops_when_asked()
    {
        await FullSyncAsync();
        var referral = Referral("RR-1");
        var results = new ConcurrentQueue<bool>();
        EventHandler<bool> onCompleted = (_, result) => results.Enqueue(result);
        // A one-second schedule makes the backup timer fire soon after the backup starts.
        _sync.BackupScheduleSeconds = 1;
        try
        {
            _sync.StartReferralBackup(referral, onCompleted);
            Assert.True(_sync.IsBackingReferral);

            // Waits until the first completion result has been queued.
            Assert.True(await TestNetwork.Poll(() => results.Count, n => n > 0) > 0);
            Assert.Equal(new[] { true }, results.ToArray());
            var uploaded = _store.ResidentialReferrals["RR-1"];
            // The server copy is marked as a backup and not complete. Its CareType is UA, the
            // assessment's type, and not the New set on the referral.
            Assert.Equal((true, false, "UA"), ((bool)uploaded["IsBackup"]!, (bool)uploaded["IsComplete"]!, (string?)uploaded["CareType"]));
            // A successful upload clears the dirty flag and sets LastViewed.
            Assert.False(referral.Assessment.IsDirty);
            Assert.NotNull(referral.LastViewed);
            Assert.True(_sync.IsBackingReferral);
            // A long schedule keeps the timer from uploading again while stopping is checked.
            _sync.BackupScheduleSeconds = 600;

            // Stopping backs up a last change, then the timer is off and nothing more is uploaded.
            referral.Assessment.Assessment.IsDirty = true;
            // Stopping uploads the last change, and that upload is the second true result.
            await _sync.StopReferralBackup(onCompleted);
            Assert.False(_sync.IsBackingReferral);
            Assert.Equal(new[] { true, true }, results.ToArray());
            referral.Assessment.Assessment.IsDirty = true;
            // With the backup stopped, a forced backup uploads nothing, so the referral stays
            // dirty.
            await _sync.ForceReferralBackup();
            Assert.True(referral.Assessment.IsDirty);
        }
        finally
        {
            _sync.BackupScheduleSeconds = SyncManager.DefaultBackupTimeInSeconds;
        }
    }

    [Fact]
    public async Task A_refused_backup_is_kept_rejected_and_uploaded_again_by_the_next_sync()
    {
        await FullSyncAsync();
        // A random id, so the stub server does not know this referral.
        var referral = Referral("RR-" + Guid.NewGuid().ToString("N")[..6]);
        bool? result = null;

        // The server does not know the referral yet.
        await _sync.RunBackupAsync(referral, x => result = x);
        Assert.False(result);
        Assert.True(referral.IsRejected);

        // Once the server knows the referral, the next sync uploads the kept referral as a backup.
        _store.ResidentialReferrals[referral.Id] = new JsonObject { ["Id"] = referral.Id, ["AssessorId"] = "assessor" };
        await _sync.Sync(force: true);
        Assert.Equal(SyncStateModel.Success, _sync.SyncState);
        Assert.True((bool)_store.ResidentialReferrals[referral.Id]["IsBackup"]!);
    }

    [Fact]
    public async Task The_referral_step_drops_what_is_pending_delete_and_old_complete_uploads_and_downloads_afresh()
    {
        var repository = TestApp.Get<ReferralRepository>();
        var (pending, old, recent, redo) = (Referral("RR-pending"), Referral("RR-old"), Referral("RR-recent"), Referral("RR-" + Guid.NewGuid().ToString("N")[..6]));
        pending.IsPendingDelete = true;
        (old.IsComplete, old.UploadedOn) = (true, DateTime.Now.AddDays(-31));
        (recent.IsComplete, recent.UploadedOn) = (true, DateTime.Now.AddDays(-29));
        // A pending delete of the assessment makes the sync replace the local copy with the
        // server's copy. The server copy's assessment id is SERVER.
        redo.IsAssessmentPendingDelete = true;
        foreach (var referral in new[] { pending, old, recent, redo })
        {
            await repository.UpdateReferralAsync(referral);
        }
        _store.ResidentialReferrals[redo.Id] = new JsonObject { ["Id"] = redo.Id, ["AssessorId"] = "assessor", ["Assessment"] = new JsonObject { ["Assessment"] = new JsonObject { ["Id"] = "SERVER" } } };
        _sync.ExpiryDays = 30;

        await FullSyncAsync();

        // The pending-delete and expired referrals are gone, and the recent one is kept.
        Assert.Equal((false, false, true), (_persistence.Exists("residential-referrals/RR-pending"), _persistence.Exists("residential-referrals/RR-old"), _persistence.Exists("residential-referrals/RR-recent")));
        var downloaded = await _persistence.Deserialise<ReferralModel>(ResidentialReferralsSerializerContext.Default, "residential-referrals/" + redo.Id);
        // The downloaded copy carries the server's assessment, and its pending-delete flag is
        // cleared.
        Assert.Equal(("SERVER", false), (downloaded.Assessment.Assessment.Id, downloaded.IsAssessmentPendingDelete));
    }

    [Fact]
    public async Task A_changed_IAT_referral_is_uploaded_by_the_sync_step_and_by_a_forced_backup()
    {
        await FullSyncAsync();
        var referrals = TestApp.Get<IATReferralsRepository>();
        var referral = await referrals.GetAsync("R-SAMPLE-1");
        // The server's request count before any upload, compared after the sync step runs.
        var uploads = TestApp.ServerGet<ReferralStore>().Requests;
        referral.IsDirty = true;
        await referrals.UpdateReferralAsync(referral);
        Assert.True(await _sync.IsPendingBackupReferralsAsync(referral));

        // Runs the upload step on its own, without a cancellation and with null passed as the last
        // argument.
        await _sync.UploadIATReferralsAsync(CancellationToken.None, null);

        Assert.Equal(SyncStateModel.Success, _sync.BackupReferralState(referral));
        Assert.False(await _sync.IsPendingBackupReferralsAsync(referral));
        // A larger count shows that the step made at least one request to the server.
        Assert.True(TestApp.ServerGet<ReferralStore>().Requests > uploads);

        // A forced backup uploads a change and clears its upload's state.
        var results = new ConcurrentQueue<bool>();
        EventHandler<bool> onCompleted = (_, result) => results.Enqueue(result);
        _sync.StartReferralBackup(referral, onCompleted);
        referral.Assessment.Assessment.IsDirty = true;
        // A forced backup uploads the change at once. Stopping afterwards adds no second result,
        // because nothing is left dirty.
        await _sync.ForceReferralBackup();
        await _sync.StopReferralBackup(onCompleted);

        Assert.Equal(new[] { true }, results.ToArray());
        Assert.False(referral.IsDirty);
        // After the forced backup, the referral's upload state reads NeverSynced again, and so
        // does the state asked for a null referral.
        Assert.Equal(SyncStateModel.NeverSynced, _sync.BackupReferralState(referral));
        Assert.Equal(SyncStateModel.NeverSynced, _sync.BackupReferralState(null));

        referral.IsDirty = true;
        await referrals.UpdateReferralAsync(referral);
        // Uploading pending backups clears the pending state of the referral marked dirty above.
        await _sync.UploadPendingBackupReferralsAsync(new CancellationTokenSource());
        Assert.False(await _sync.IsPendingBackupReferralsAsync(referral));
    }
}
