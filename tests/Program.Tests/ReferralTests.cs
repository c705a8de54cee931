/*
 * Tests that take assessment referrals through creation, triage, assessment, conversion,
 * cancellation, removal and sync, using the repository on the device and a stub server's
 * ReferralStore. The tests read and edit that store's JSON records and its assignment map
 * directly, both to set up server state and to check what was uploaded. Before each test,
 * InitializeAsync signs in, downloads configurations and installs a user with a unique id and
 * download and backup rights. Clients are registered through ClientRepository first, so every
 * referral has a client the server knows. Uploads the repository does in the background are
 * awaited with TestNetwork.Poll; the others are checked at once.
 */
using System.Text.Json.Nodes;
using Stubs.Server;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Model.EnumTypes;
using Toolbox.Mobile.Business.Repositories;

namespace Program.Tests;

/// <summary>
/// xUnit creates a new instance per test and awaits InitializeAsync before the test runs.
/// </summary>
public class ReferralTests : IAsyncLifetime
{
    private readonly IATReferralsRepository _referrals = TestApp.Get<IATReferralsRepository>();
    private readonly ReferralStore _store = TestApp.ServerGet<ReferralStore>();
    /// <summary>
    /// A new user id per test keeps server assignments and sync results apart from other tests'
    /// referrals.
    /// </summary>
    private readonly string _userId = Unique("user-");

    public async Task InitializeAsync()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        await TestApp.Get<VersionRepository>().DownloadConfigurationsAsync();
        // The user is replaced for each test. The offline test turns CanDownloadIatAssessments off
        // and back on, and one test enables MHR integration on it.
        TestApp.Get<AuthenticationManager>().User = new UserModel { Id = _userId, CanDownloadIatAssessments = true, CanIatReferralBackup = true };
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// For example, Unique("user-") gives "user-" followed by the first 8 hex digits of a new GUID.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Registers the client, then fetches it again by the AgedCareID the registration returns. The
    /// unique last name keeps clients apart.
    /// </summary>
    private static async Task<ClientModel> RegisterAsync()
    {
        var clients = TestApp.Get<ClientRepository>();
        var result = await clients.RegisterClientAsync(new ClientModel { Id = Guid.NewGuid().ToString(), FirstName = "Ivy", LastName = Unique("Referred") });
        return await clients.FetchClientAsync(result.AgedCareID);
    }

    /// <summary>
    /// Every referral made here uses outlet id "O-1"; only the outlet name varies.
    /// </summary>
    private async Task<IATReferralModel> NewReferralAsync(string outletName = "North outlet") =>
        await _referrals.CreateNewIATReferral(await RegisterAsync(), AssessmentTypeModel.HomeSupport, new UserPositionModel { OutletId = "O-1", OutletName = outletName });

    [Fact]
    public async Task A_new_referral_for_a_registered_client_is_kept_and_found_by_state_and_outlet()
    {
        // A unique outlet name means the outlet lookups below find only this referral, hence a
        // count of 1.
        var outletName = Unique("Outlet ");
        var referral = await NewReferralAsync(outletName);

        // A new referral starts as created on the device, accepted pending checkout, with its
        // assessment pending determination.
        Assert.Equal((ReferralStateModel.IATCreatedNew, ReferralStatusModel.AcceptedPendingCheckout, EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination),
                     (referral.State, referral.Status, referral.Assessment.Status));
        Assert.Equal((12.1, 1.0), (referral.Assessment.AssessmentVersionId, referral.Assessment.AssessmentUIVersionId));
        // The due date is 28 days after the acceptance date.
        Assert.Equal(referral.AcceptanceDate.Value.AddDays(28), referral.DueDate);
        Assert.False(referral.Assessment.Assessment.IsLoading);

        Assert.True(await _referrals.ReferralExists(referral.Id));
        // Straight after creation there is nothing pending backup for this referral.
        Assert.Empty(await _referrals.GetReferralsPendingBackupAsync(referral.Id));
        // GetReferralsAsync matches a referral in any of the states it is given.
        Assert.Contains(referral.Id, (await _referrals.GetReferralsAsync(ReferralStateModel.IATCreatedNew)).Select(r => r.Id));
        Assert.Contains(referral.Id, (await _referrals.GetReferralsAsync(ReferralStateModel.TriageCompleted, ReferralStateModel.IATCreatedNew)).Select(r => r.Id));
        Assert.DoesNotContain(referral.Id, (await _referrals.GetReferralsAsync(ReferralStateModel.TriageCompleted)).Select(r => r.Id));
        Assert.Equal([referral.Id], (await _referrals.GetReferralsForOutletAsync(new IATOutletModel { OutletName = outletName })).Select(r => r.Id));

        var outlet = (await _referrals.GetAssessmentOutletsAsync()).Single(o => o.OutletName == outletName);
        // The outlet counts one referral, and that referral is counted as triage not started.
        Assert.Equal((1, 1, 0), (outlet.ReferralCount, outlet.Stats["TriageNotStarted"], outlet.Stats["TriageInProgress"]));

        // Read back set up, with its questions when asked; changes are kept.
        var loaded = await _referrals.GetAsync(referral.Id, setupQuestions: true);
        Assert.True(loaded.IsVersionValid);
        Assert.True(loaded.Assessment.Assessment.IsConfigured);
        Assert.Equal(referral.Client.FullName, loaded.Client.FullName);
        // Without setupQuestions the assessment's lists of values are not loaded.
        Assert.Null((await _referrals.GetAsync(referral.Id)).Assessment.Assessment.AssessmentLovs);
        loaded.PriorityReason = "Lives alone";
        Assert.True(await _referrals.UpdateReferralAsync(loaded));
        Assert.Equal("Lives alone", (await _referrals.GetAsync(referral.Id)).PriorityReason);
        // An unknown id returns null rather than throwing.
        Assert.Null(await _referrals.GetAsync("none"));

        // A client made on the device gets an id; its referral is deleted, a registered client's only hidden.
        var offlineClient = new ClientModel { FirstName = "Otto" };
        var offline = await _referrals.CreateNewIATReferral(offlineClient, AssessmentTypeModel.HomeSupport, new UserPositionModel { OutletName = outletName });
        // CreateNewIATReferral assigns a GUID to a client that has no id, changing the caller's
        // object.
        Assert.True(Guid.TryParse(offlineClient.Id, out _));
        // RemoveAsync deletes the referral of a client made on the device. Below, the registered
        // client's referral stays, marked Removed, and the outlet query no longer returns it.
        await _referrals.RemoveAsync(offline, true);
        Assert.False(await _referrals.ReferralExists(offline.Id));
        await _referrals.RemoveAsync(loaded, true);
        Assert.Equal(ReferralStateModel.Removed, (await _referrals.GetAsync(referral.Id)).State);
        Assert.Empty(await _referrals.GetReferralsForOutletAsync(new IATOutletModel { OutletName = outletName }));
    }

    [Fact]
    public async Task An_answer_changed_after_the_last_save_is_there_when_the_referral_is_read_again()
    {
        // Read back with its questions set up, so answers can be changed through
        // AssessmentTests.ChangeAsync.
        var referral = await _referrals.GetAsync((await NewReferralAsync()).Id, setupQuestions: true);
        await AssessmentTests.ChangeAsync(referral.Assessment.Assessment, 4, "82");
        Assert.True(await _referrals.UpdateReferralAsync(referral));

        // This change is not followed by UpdateReferralAsync. Reading back "90" shows the change
        // is stored when it is made.
        await AssessmentTests.ChangeAsync(referral.Assessment.Assessment, 4, "90");

        Assert.Equal("90", (await _referrals.GetAsync(referral.Id)).Assessment.Assessment.Answers.Single(a => a.QuestionId == 4).AnswerValue);
    }

    [Fact]
    public async Task Triage_then_assessment_commence_and_change_the_states_as_the_code_says()
    {
        var referral = await NewReferralAsync();

        // Without a recommended assessment type, triage does not complete.
        Assert.True(await _referrals.CommenceTriageAsync(referral, "Client"));
        Assert.Equal((ReferralStateModel.AcceptedPendingCheckout, ReferralStatusModel.Assessing, EpisodeAssessmentStatusTypeModel.Triage),
                     (referral.State, referral.Status, referral.Assessment.Status));
        Assert.Equal("Client", referral.Assessment.Consents.Single(c => c.Status == EpisodeAssessmentStatusTypeModel.Triage).ObtainedBy);
        // A commenced referral is pending backup.
        Assert.Equal([referral.Id], (await _referrals.GetReferralsPendingBackupAsync(referral.Id)).Select(r => r.Id));
        // Triage cannot complete until the recommended assessment type is answered.
        Assert.False(await _referrals.CompleteTriageAsync(referral));
        // Waits until the server's copy reaches Triage before the test goes on.
        await TestNetwork.Poll(() => (string)_store.Assessment(referral.Id)?["Status"], status => status == "Triage");

        // A clinical recommendation completes it, with the eligibility that follows.
        referral.Assessment.Assessment.GetAnswer("client_TypeOfAssessorRecommendedTriage").AnswerValue = "Clinical";
        Assert.True(await _referrals.CompleteTriageAsync(referral));
        Assert.Equal((ReferralStateModel.TriageCompleted, "Comprehensive (clinical) assessment required", "Yes"),
                     (referral.State, referral.Assessment.Assessment.GetAnswer("client_AssessmentEligibilityTriage").AnswerValue,
                      referral.Assessment.Assessment.GetAnswer("global_FinaliseTriage_Bln").AnswerValue));

        // On the end-of-life pathway an urgent referral completes triage and is uploaded.
        referral = await NewReferralAsync();
        // A sighted end-of-life form sets pathway PartA and Urgent priority on the referral, and
        // the pathway on its assessment as well.
        Assert.True(await _referrals.SetEOLPathway(referral, EndOfLifeFormVerificationTypeModel.FormSighted, "Palliative"));
        Assert.Equal((EndOfLifePathwayTypeModel.PartA, PriorityModel.Urgent), (referral.EndOfLifePathway, referral.Priority));
        Assert.Equal(EndOfLifePathwayTypeModel.PartA, referral.Assessment.EndOfLifePathway);
        Assert.True(await _referrals.CommenceTriageAsync(referral, "Client"));
        // On this pathway the assessment has only the Triage and End of life sections.
        Assert.Equal(["Triage", "End of life"], referral.Assessment.Assessment.GetSections().Select(s => s.SectionName));
        await TestNetwork.Poll(() => (string)_store.Assessment(referral.Id)?["Status"], status => status == "Triage");
        Assert.True(await _referrals.CompleteTriageAsync(referral));
        Assert.Equal((ReferralStateModel.TriageCompleted, EpisodeAssessmentStatusTypeModel.TriageCompleted), (referral.State, referral.Assessment.Status));
        Assert.NotNull(referral.Assessment.TriageCompletionDate);
        // Checked without polling: the server's copy already reads TriageCompleted when completion
        // returns.
        Assert.Equal("TriageCompleted", (string)_store.Assessment(referral.Id)["Status"]);

        referral.Assessment.Assessment.GetAnswer("triage_LivesAlone").AnswerValue = "Yes";
        // With populateFromTriage, the triage answer set just above is copied into the matching
        // assessment question.
        Assert.True(await _referrals.CommenceAssessmentAsync(referral, "Carer", populateFromTriage: true));
        // The referral's id is answered and the triage answer copied into the assessment.
        Assert.Equal((referral.Id, "Yes"), (referral.Assessment.Assessment.GetAnswerByQuestionTitle("Referral.ID").AnswerValue,
                                            referral.Assessment.Assessment.GetAnswer("client_LivesAlone").AnswerValue));
        // Read back from storage to confirm that commencement was saved, not only applied to the
        // object in memory.
        var stored = await _referrals.GetAsync(referral.Id);
        Assert.Equal((ReferralStateModel.AcceptedPendingCheckout, EpisodeAssessmentStatusTypeModel.InProgress), (stored.State, stored.Assessment.Status));
        Assert.Equal(("Carer", "Provided for assessment"), stored.Assessment.Consents.Where(c => c.Status == EpisodeAssessmentStatusTypeModel.InProgress).Select(c => (c.ObtainedBy, c.Type)).Single());
        Assert.True(stored.IsDirty);
        // MHR integration is enabled on the user before the consent is set. The consent is stored
        // on the client, with the referral's id as its entity.
        TestApp.Get<AuthenticationManager>().User.IsMHRIntegrationEnabled = true;
        Assert.True(await _referrals.SetMHRConsentAsync(stored, true, "Pat", "Lee", "", ConsentObtainedFromTypeModel.Client, null));
        var mhr = (await TestApp.Get<ClientRepository>().GetClientAsync(stored.Client.Id)).Consents.MHRClientConsent;
        Assert.Equal((ConsentDecisionTypeModel.Yes, referral.Id), (mhr.Decision, mhr.EntityID));

        // A conversion changes the type at once and tells the server.
        Assert.True(await _referrals.ConvertAssessmentTypeAsync(stored, AssessmentTypeModel.Comprehensive, "A1", "P1", "Ann", "Assessor", "S1", "Sue", "Supervisor", "Clinical needs", "None"));
        Assert.Equal((AssessmentTypeModel.Comprehensive, "Comprehensive"), (stored.Assessment.AssessmentType, stored.AssessmentType));
        // The conversion and the new status reach the server in the background, so both are
        // polled.
        await TestNetwork.Poll(() => _store.Conversions.Any(c => (string)c["ReferralId"] == referral.Id) && (string)_store.Assessment(referral.Id)["Status"] == "InProgress", done => done);
        // A conversion whose upload fails says so.
        TestApp.ServerGet<SyncStore>().FailingPaths["/api/iat/assessments/upload"] = true;
        var converted = await _referrals.ConvertAssessmentTypeAsync(stored, AssessmentTypeModel.HomeSupport, "A1", "P1", "Ann", "Assessor", "S1", "Sue", "Supervisor", "Lower needs", "None");
        TestApp.ServerGet<SyncStore>().FailingPaths.Clear();
        Assert.False(converted);

        // Urgent services skip triage; exceptional circumstances take consents and their own questionnaire.
        var urgent = await NewReferralAsync();
        // Urgent services start without triage, going straight to accepted with a support plan
        // review in progress.
        Assert.True(await _referrals.CommenceUrgentServicesAsync(urgent));
        Assert.Equal((ReferralStateModel.AcceptedPendingCheckout, ReferralStatusModel.Accepted, EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress),
                     (urgent.State, urgent.Status, urgent.Assessment.Status));
        var exceptional = await NewReferralAsync();
        await _referrals.CommenceExceptionalCircumstancesAsync(exceptional, "Before Triage", "Client", "Unwell", "In hospital", "Carer");
        Assert.Equal("Exceptional circumstances", exceptional.Assessment.Assessment.GetSections().Last().SectionName);
        // Two consents are recorded in this order: one for service obtained by "Carer", and one
        // with no type obtained by "Client".
        Assert.Equal([("Provided for service", "Carer"), (null, "Client")], exceptional.Assessment.Consents.Select(c => (c.Type, c.ObtainedBy)));
        await TestNetwork.Poll(() => _store.Assessment(urgent.Id) is not null && _store.Assessment(exceptional.Id) is not null, done => done);
    }

    [Fact]
    public async Task A_sync_brings_down_an_assigned_referral_uploads_a_changed_one_and_reconciles_the_rest()
    {
        var client = await RegisterAsync();
        // Assigns a server referral to this test's user for the registered client and returns its
        // JSON record.
        var assigned = _store.Assign(_userId, TestApp.ServerGet<ClientStore>().Clients[client.Id]);
        var id = (string)assigned["AssessmentReferral"]["ID"];
        // A server-side summary lets the test check that download maps HasActiveHCP.
        _store.Assessment(id)["SupportPlanSummary"] = new JsonObject { ["HasActiveHCP"] = true };
        var reviewId = (string)_store.Assign(_userId, TestApp.ServerGet<ClientStore>().Clients[client.Id], "SupportPlanReview")["AssessmentReferral"]["ID"];

        // One sync downloads both assigned referrals.
        Assert.True(await _referrals.SyncAsync());
        var down = await _referrals.GetAsync(id);
        Assert.Equal((ReferralStateModel.AcceptedPendingCheckout, EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination, client.FullName),
                     (down.State, down.Assessment.Status, down.Client.FullName));
        Assert.True(down.Assessment.SupportPlanSummary.HasActiveHCP);
        // A freshly downloaded referral is not pending backup.
        Assert.Empty(await _referrals.GetReferralsPendingBackupAsync(id));

        // A support plan review comes down pending its commencement, which tells the server.
        var review = await _referrals.GetAsync(reviewId);
        Assert.Equal(ReferralStateModel.SPRPendingCommencement, review.State);
        // Commencing the review marks it Started in the server's review record.
        Assert.True(await _referrals.CommenceSupportPlanReviewAsync(review));
        Assert.Equal((ReferralStateModel.AcceptedPendingCheckout, EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress, "Started"),
                     ((await _referrals.GetAsync(reviewId)).State, review.Assessment.Status, _store.Reviews[reviewId]));

        // The referral goes up when asked; the server's details fill it in; a referral the server creates has its ids.
        down.PriorityReason = "Carer away";
        // Passing true uploads the referral, so the server holds the new priority reason.
        Assert.True(await _referrals.UpdateReferralAsync(down, true));
        Assert.Equal("Carer away", (string)_store.Referrals[id]["AssessmentReferral"]["PriorityReason"]);
        _store.Referrals[id]["AssessmentReferral"]["KpiMilestone"] = "Assessment";
        // A milestone set on the server comes into the device's copy, along with the server's
        // assessment id.
        Assert.True(await _referrals.UpdateReferralFromWebService(down));
        Assert.Equal(("Assessment", (string)_store.Assessment(id)["ID"]), (down.Kpi.Milestone, down.Assessment.ServerAssessmentId));
        var created = await _referrals.CreateReferralFromWebService(client.Id, "Urgent", "Falls", "HomeSupport", "O-1", "Non-Hospital");
        Assert.Equal("Urgent", (string)_store.Referrals[created.ReferralId]["AssessmentReferral"]["Priority"]);

        // A cancelled triage is uploaded and checked in by the next sync.
        Assert.True(await _referrals.CommenceTriageAsync(down, "Client"));
        await TestNetwork.Poll(() => (string)_store.Assessment(id)?["Status"], status => status == "Triage");
        // After triage has commenced, cancelling marks the referral cancelled and pending upload.
        // The next sync uploads it and checks it in as CheckedInUploaded.
        Assert.True(await _referrals.CancelAssessmentAsync(down, "Moved away", "Declined at triage", "Refused"));
        Assert.Equal((ReferralStateModel.IATCancelledPendingUpload, EpisodeAssessmentStatusTypeModel.TriageCancelled), (down.State, down.Assessment.Status));
        Assert.True(await _referrals.SyncAsync());
        Assert.Equal("TriageCancelled", (string)_store.Assessment(id)["Status"]);
        var uploaded = await _referrals.GetAsync(id);
        Assert.Equal(ReferralStateModel.CheckedInUploaded, uploaded.State);
        Assert.NotNull(uploaded.SuccessfullyUploadedTime);

        // A checked-out referral that the server takes away is conflicted, and checked out again once it is back.
        var other = _store.Assign(_userId, TestApp.ServerGet<ClientStore>().Clients[client.Id]);
        var otherId = (string)other["AssessmentReferral"]["ID"];
        // Checked out on the server, and a second referral carries a different version number, so
        // the syncs below treat them differently.
        _store.Assessment(otherId)["IsCheckedOut"] = true;
        var newerId = (string)_store.Assign(_userId, TestApp.ServerGet<ClientStore>().Clients[client.Id])["AssessmentReferral"]["ID"];
        _store.Assessment(newerId)["NsafVersionNumber"] = "13.0";
        Assert.True(await _referrals.SyncAsync());
        Assert.True((await _referrals.GetAsync(otherId)).IsDownloaded);
        // Taking the assignment away on the server makes the next sync mark the device's copy
        // conflicted. Giving it back leads to ReallocatedPendingCheckout.
        _store.AssignedTo.TryRemove(otherId, out _);
        Assert.True(await _referrals.SyncAsync());
        Assert.Equal(ReferralStateModel.ConflictedUpdateOnServer, (await _referrals.GetAsync(otherId)).State);
        _store.AssignedTo[otherId] = _userId;
        Assert.True(await _referrals.SyncAsync());
        Assert.Equal(ReferralStateModel.ReallocatedPendingCheckout, (await _referrals.GetAsync(otherId)).State);

        // Gone from the server, one marked removed is checked in and deleted, and one on a newer
        // version is deleted; one uploaded days ago is cleaned up.
        _store.AssignedTo.TryRemove(otherId, out _);
        _store.AssignedTo.TryRemove(newerId, out _);
        await _referrals.RemoveAsync(await _referrals.GetAsync(otherId), false);
        Assert.True(await _referrals.SyncAsync());
        Assert.False(await _referrals.ReferralExists(otherId) || await _referrals.ReferralExists(newerId));
        Assert.False((bool)_store.Assessment(otherId)["IsCheckedOut"]);
        // Backdated two days so RemoveUploadedReferralsAsync counts it as old enough to delete.
        uploaded.SuccessfullyUploadedTime = DateTimeOffset.Now.AddDays(-2);
        await _referrals.UpdateReferralAsync(uploaded);
        Assert.True(await _referrals.RemoveUploadedReferralsAsync());
        Assert.False(await _referrals.ReferralExists(id));
    }

    [Fact]
    public async Task A_referral_cancelled_on_the_device_is_cancelled_on_the_server_by_the_next_sync()
    {
        var client = TestApp.ServerGet<ClientStore>().Clients[(await RegisterAsync()).Id];
        var id = (string)_store.Assign(_userId, client)["AssessmentReferral"]["ID"];
        var changedId = (string)_store.Assign(_userId, client)["AssessmentReferral"]["ID"];
        Assert.True(await _referrals.SyncAsync());
        var referral = await _referrals.GetAsync(id);

        // Cancelled before triage: no answers, the consent closed; a changed client cancels too.
        Assert.True(await _referrals.CancelAssessmentAsync(referral, "Not today", "Unwell", "Refused"));
        Assert.Equal((ReferralStateModel.IATChangedClient, ReferralStatusModel.Cancelled, EpisodeAssessmentStatusTypeModel.Cancelled),
                     (referral.State, referral.Status, referral.Assessment.Status));
        Assert.Empty(referral.Assessment.Assessment.Answers);
        var consent = referral.Assessment.Consents.Single();
        Assert.Equal(("Consent was not given", "Provided for triage", "Refused"), (consent.ObtainedBy, consent.Type, consent.Reason));
        Assert.NotNull(consent.EndDate);
        // The second referral is cancelled through CancelAsync, which is the other cancellation
        // path.
        await _referrals.CancelAsync(await _referrals.GetAsync(changedId));

        // The server records the cancellations as the device set them and stops assigning both;
        // the device keeps the referral as it was cancelled.
        Assert.True(await _referrals.SyncAsync());
        var cancelled = _store.Assessment(id);
        Assert.Equal(("SelfReferralCancelled", "Client does not consent", "Refused"), ((string)cancelled["Status"], (string)cancelled["StatusReason"], (string)cancelled["StatusComment"]));
        Assert.Equal("SelfReferralCancelled", (string)_store.Assessment(changedId)["Status"]);
        Assert.False(_store.AssignedTo.ContainsKey(id) || _store.AssignedTo.ContainsKey(changedId));
        Assert.Equal(ReferralStateModel.IATChangedClient, (await _referrals.GetAsync(id)).State);
    }

    [Fact]
    public async Task Offline_or_without_download_rights_the_sync_does_not_call_the_server()
    {
        // The server's request count before the syncs. An unchanged count shows no call reached
        // the server.
        var requests = _store.Requests;
        TestApp.Get<AuthenticationManager>().User.CanDownloadIatAssessments = false;
        // Without download rights the sync reports success without calling the server.
        Assert.True(await _referrals.SyncAsync());
        Assert.Equal(requests, _store.Requests);

        TestApp.Get<AuthenticationManager>().User.CanDownloadIatAssessments = true;
        await TestNetwork.GoOffline();
        try
        {
            // Offline, the sync reports failure, again without calling the server.
            Assert.False(await _referrals.SyncAsync());
            Assert.Equal(requests, _store.Requests);
        }
        finally
        {
            // Restored online so later tests can reach the server.
            await TestNetwork.GoOnline();
        }
    }
}
