/*
 * Keeps the IAT referral records on this device in step with the server, and moves each referral
 * through its triage, assessment, cancellation and support plan review stages. Records are read
 * from `_dataRepository` and mapped to `IATReferralModel` objects, which must go through
 * `PostInstanceSetup` before use. Changes are written back by mapping to a data model and
 * upserting it. The `ReferralStateModel` stored on each record decides what `SyncAsync` does with
 * it: upload, check in, report as cancelled, mark as conflicted or delete. Server uploads go
 * through `UpdateServerAsync`, which returns early for saved clients and reports a lost connection
 * as success. That leaves the record's state for a later sync to act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Mappers;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Recommendations;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Review;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Model.EnumTypes;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Core;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Data.Assessments;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Assessments;
using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Assessments.Repositories
{
    /// <summary>
    /// Keeps no referral state of its own apart from the injected collaborators. Every method reads
    /// and writes referral records through `_dataRepository`, so two calls only see each other's
    /// changes through storage or through the model objects the caller passes in.
    /// </summary>
    public class IATReferralsRepository
    {
        /// <summary>
        /// Each collaborator is assigned once in the constructor and is readonly afterwards. None
        /// is checked for null here, so a missing dependency only shows up when a method first uses
        /// it.
        /// </summary>
        private readonly ClientRepository _clientRepository;
        private readonly AuthenticationManager _authenticationManager;
        private readonly SupportPlanRepository _supportPlanRepository;
        private readonly SupportPlanSummaryRepository _supportPlanSummaryRepository;
        private readonly SupportPlanReviewRepository _supportPlanReviewRepository;
        private readonly QuestionRepository _questionRepository;
        private readonly IATReferralDataRepository _dataRepository;
        private readonly UserRepository _userRepository;
        private readonly VersionRepository _versionRepository;
        private readonly AssessmentRepository _assessmentRepository;
        private readonly IATAssessmentRepository _iatAssessmentRepository;
        private readonly IIATReferralService _referralService;
        private readonly IConnectivityService _connectivityService;
        private readonly KpiRepository _kpiRepository;
        private readonly IPubSubService _pubSubService;
        private readonly IAssessmentValidatorFactory _assessmentValidatorFactory;
        private readonly LovsManager _lovsManager;

        public IATReferralsRepository(ClientRepository clientRepository,
                                      AuthenticationManager authenticationManager,
                                      SupportPlanRepository supportPlanRepository,
                                      SupportPlanSummaryRepository supportPlanSummaryRepository,
                                      SupportPlanReviewRepository supportPlanReviewRepository,
                                      QuestionRepository questionRepository,
                                      IATReferralDataRepository dataRepository,
                                      UserRepository userRepository,
                                      VersionRepository versionRepository,
                                      AssessmentRepository assessmentRepository,
                                      IATAssessmentRepository iatAssessmentRepository,
                                      IIATReferralService referralService,
                                      IConnectivityService connectivityService,
                                      KpiRepository kpiRepository,
                                      IPubSubService pubSubService,
                                      IAssessmentValidatorFactory assessmentValidatorFactory,
                                     LovsManager lovsManager)
        {
            _clientRepository = clientRepository;
            _authenticationManager = authenticationManager;
            _supportPlanRepository = supportPlanRepository;
            _supportPlanSummaryRepository = supportPlanSummaryRepository;
            _supportPlanReviewRepository = supportPlanReviewRepository;
            _questionRepository = questionRepository;
            _dataRepository = dataRepository;
            _userRepository = userRepository;
            _versionRepository = versionRepository;
            _assessmentRepository = assessmentRepository;
            _iatAssessmentRepository = iatAssessmentRepository;
            _referralService = referralService;
            _connectivityService = connectivityService;
            _kpiRepository = kpiRepository;
            _pubSubService = pubSubService;
            _assessmentValidatorFactory = assessmentValidatorFactory;
            _lovsManager = lovsManager;
        }

        /// <summary>
        /// Builds a brand-new self-referral entirely on the device, with a pending-determination
        /// episode assessment of the preselected type, and persists it through the IAT assessment
        /// repository before returning it. The outlet comes from the user's current position rather
        /// than from the client.
        /// </summary>
        public async Task<IATReferralModel> CreateNewIATReferral(ClientModel client,
                                                                 AssessmentTypeModel preselectedAssessmentType,
                                                                 UserPositionModel userPosition)
        {
            // If the client doesn't have an Id we must create one
            if (string.IsNullOrWhiteSpace(client.Id))
            {
                // The caller's client object is changed in place, so after this call the same
                // generated `Id` is held by both the client and the referral's `ClientId`.
                client.Id = Guid.NewGuid().ToString();
            }

            // The initial values mark the record as new and self-referred: state `IATCreatedNew`,
            // status `AcceptedPendingCheckout`, `Standard` priority and a `Non-Hospital` setting.
            // `AssessmentType` is stored as the description string of the enum, which is also the
            // key used for the version lookup below.
            var referral = new IATReferralModel
            {
                Assessment = new EpisodeAssessmentModel
                {
                    Status = EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination,
                    AssessmentType = preselectedAssessmentType
                },
                ClientId = client.Id,
                Client = client,
                Status = ReferralStatusModel.AcceptedPendingCheckout,
                State = ReferralStateModel.IATCreatedNew,
                AssessmentType = AssessmentTypeModelMapper.ToDescriptionString(preselectedAssessmentType),
                AssessmentSetting = "Non-Hospital",
                Priority = PriorityModel.Standard,
                OutletId = userPosition.OutletId,
                OutletName = userPosition.OutletName,
                IsSelfReferral = true,
                CanConvertToComprehensiveAssessment = true
            }
            ;

            // The object initializer above does not set `FirstIntervention`, so this guarantees a
            // non-null intervention object before the referral is saved.
            referral.FirstIntervention ??= new FirstInterventionModel();

            // The version is chosen by assessment type and the current time. Its two ids become
            // the assessment's version and UI version, so the questions later set up for this
            // referral match the version in force when it was created.
            var uiVersionModel = await _versionRepository.GetUIVersionAsync(referral.AssessmentType, DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime);

            referral.Assessment.AssessmentVersionId = uiVersionModel.AssessmentVersionId;
            referral.Assessment.AssessmentUIVersionId = uiVersionModel.UIVersionNumber;

            // Gives the new assessment an empty support plan with an empty summary and an empty
            // list of identified needs.
            referral.Assessment.SupportPlan = new()
            {
                AssessmentsSummary = new(),
                IdentifiedNeeds = new()
            };

            // Issue and acceptance dates are both set to the current time. The acceptance date
            // also receives `_kpiRepository`, so it is set through the KPI-aware path rather than
            // assigned directly.
            referral.SetIssuedDate(DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime);
            referral.SetAcceptanceDate(DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime, _kpiRepository);

            // The referral is persisted through the offline assessment path before `IsLoading` is
            // cleared. Anything watching the flag therefore sees loading finish only after the
            // create call has completed.
            await _iatAssessmentRepository.CreateOfflineAssessmentAsync(referral);

            referral.Assessment.Assessment.IsLoading = false;

            return referral;
        }

        /// <summary>
        /// Only asks local storage; the server is not contacted.
        /// </summary>
        public async Task<bool> ReferralExists(string referralId)
        {
            return await _dataRepository.Exists(referralId);
        }

        /// <summary>
        /// Returns null both when no record exists and when mapping or setup throws. Callers cannot
        /// tell the two cases apart, and the exception is only logged.
        /// </summary>
        public async Task<IATReferralModel> GetAsync(string referralId, bool setupQuestions = false)
        {
            IATReferralModel referral = null;

            var data = await _dataRepository.GetAsync(referralId);

            if (data != null)
            {
                try
                {
                    referral = data.ToIATReferralModel();

                    // `PostInstanceSetup` fills in the dependencies that the plain mapping cannot
                    // supply. This must happen before `IsVersionValid` is read or questions are
                    // set up.
                    await referral.PostInstanceSetup(_assessmentRepository,
                                                     _versionRepository,
                                                     _supportPlanRepository,
                                                     _supportPlanSummaryRepository,
                                                     _supportPlanReviewRepository,
                                                     _userRepository,
                                                     _pubSubService,
                                                     _assessmentValidatorFactory,
                                                     _lovsManager);

                    // Questions are only built on request, and only when setup found a valid
                    // version. Otherwise the returned referral has no question set prepared.
                    if (referral.IsVersionValid && setupQuestions)
                    {
                        await referral.Assessment.Assessment.SetupQuestions(
                            referral.IsEndOfLifePathway,
                            referral.IsECPathway,
                            referral.OutletId,
                            _questionRepository,
                            _userRepository,
                            _lovsManager);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);

                    referral = null;
                }
            }

            return referral;
        }

        public async Task<IEnumerable<IATReferralModel>> GetReferralsAsync(ReferralStateModel? state = null)
        {
            // A null state passes null through to the data repository instead of a description
            // string. A given state is converted to the same description string that
            // `UpdateReferralAsync` stores in the `State` column.
            var data = await _dataRepository.GetByStateAsync(state is not null ? ReferralStateModelMapper.ToDescriptionString(state.Value) : null);

            return await Map(data);
        }

        public async Task<IEnumerable<IATReferralModel>> GetReferralsAsync(params ReferralStateModel[] states)
        {
            // Every requested state is converted to its stored description string, and all of them
            // are passed in one query.
            var data = await _dataRepository.GetByStateAsync(states.Select(x => ReferralStateModelMapper.ToDescriptionString(x)).ToArray());

            return await Map(data);
        }

        public async Task<IEnumerable<IATReferralModel>> GetReferralsForOutletAsync(IATOutletModel outlet)
        {
            var data = await _dataRepository.GetByOutletNameAsync(outlet.OutletName);

            // Matching is by outlet name, not id. Referrals in the `Removed` state stay in storage
            // but are hidden from this list.
            return (await Map(data)).Where(x => x.State != ReferralStateModel.Removed).ToList();
        }

        /// <summary>
        /// Always writes the referral to local storage. With `updateServer` set, it first posts the
        /// service model and returns the server's success flag; otherwise it returns true once the
        /// local write completes.
        /// </summary>
        public async Task<bool> UpdateReferralAsync(IATReferralModel referral, bool updateServer = false)
        {
            var dataModel = referral.ToIATReferralDataModel();

            // `State` is set explicitly as its description string, which is the form that the
            // state queries in this class filter on.
            dataModel.State = referral.State.ToDescriptionString();

            if (updateServer)
            {
                var postModel = referral.ToAssessmentReferralServiceModel();

                var success = await _referralService.UpdateReferral(postModel);

                // Only a successful post clears the first-intervention dirty flags. After a failed
                // post they remain set, while the local upsert below still goes ahead.
                if (success)
                {
                    referral.FirstIntervention.ClearDirty();
                }

                // The local upsert runs whatever the server answered, so local edits are kept even
                // when `success` is false.
                await _dataRepository.UpsertAsync(dataModel);

                return success;
            }

            await _dataRepository.UpsertAsync(dataModel);
            Logger.Info("Updated referral " + referral.Id);

            return true;
        }

        /// <summary>
        /// Collects the locally changed referrals in the working states listed below for backup.
        /// These are checked-out, pending checkout, revision required, triage completed, changed
        /// client and reauthorisation pending.
        /// </summary>
        public async Task<IEnumerable<IATReferralModel>> GetReferralsPendingBackupAsync(string singleReferralId = null)
        {
            var result = await _dataRepository.GetByStateAsync([ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATCheckedOutAssessment),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.AcceptedPendingCheckout),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATAcceptedRevisionRequired),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.TriageCompleted),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATCompletedRevisionRequired),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATChangedClient),
                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.SelfReferralRequestReauthorisationPending)]);

            if (!string.IsNullOrWhiteSpace(singleReferralId))
            {
                // With a single id given, the list is cut down to at most that one record. An id
                // that matches nothing yields an empty result.
                result = [.. result.Where(x => x.Id == singleReferralId).Take(1)];
            }

            // Only records flagged `IsDirty` are mapped and set up. Referrals whose client is
            // unmatched are then dropped, so they are never returned for backup.
            var referrals = (await Map(result.Where(x => x.IsDirty))).Where(x => !x.IsUnmatchedClient);

            return referrals.ToList();
        }

        /// <summary>
        /// Marks the referral as `IATChangedClient`. `GetCancelledAssessmentsAsync` picks up that
        /// state and reports it to the server on the next sync.
        /// </summary>
        public async Task CancelAsync(IATReferralModel referral)
        {
            referral.State = ReferralStateModel.IATChangedClient;

            await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
        }

        /// <summary>
        /// A referral for an offline client has never reached the server and is deleted outright.
        /// Any other referral is kept and re-stated instead. `Removed` hides it locally and is
        /// ignored by sync updates, while `SelfReferralRequestRemoved` is checked in and deleted by
        /// `CheckInRemovedReferralsAsync` on the next sync.
        /// </summary>
        public async Task RemoveAsync(IATReferralModel referral, bool removeFromDevice)
        {
            if (referral.Client.IsOfflineClient)
            {
                await _dataRepository.DeleteAsync(referral.ToIATReferralDataModel());
            }
            else
            {
                referral.State = removeFromDevice ? ReferralStateModel.Removed : ReferralStateModel.SelfReferralRequestRemoved;

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
            }
        }

        /// <summary>
        /// Runs a full or single-referral sync. It returns false when there is no health network
        /// access, the server list cannot be fetched, or an exception occurs. It returns true when
        /// the user may not download IAT assessments, since there is nothing to do.
        /// </summary>
        public async Task<bool> SyncAsync(CancellationToken? cancellationToken = null, string referralId = null)
        {
            if (!_connectivityService.HasHealthAccess)
            {
                return false;
            }

            if (!_authenticationManager.User.CanDownloadIatAssessments)
            {
                return true;
            }

            // The token passed to `Task.Run` can only stop the work from starting. Once the
            // delegate runs, the token is not checked again inside it.
            cancellationToken ??= CancellationToken.None;

            return await Task.Run(async () =>
            {
                try
                {
                    // Clean up uploaded referrals that are done.
                    await RemoveUploadedReferralsAsync();

                    // Set referrals to completed that haven't been updated.
                    var assignedReferrals = await GetReferralsAsync(ReferralStateModel.IATPendingComplete);
                    // Referrals waiting in `IATPendingComplete` are checked against the server
                    // with `updateStatus` false. `CheckIfSuccessfullyUploaded` decides what
                    // happens to each one.
                    if (assignedReferrals.Any())
                    {
                        await _iatAssessmentRepository.CheckIfSuccessfullyUploaded(assignedReferrals, updateStatus: false);
                    }

                    // Set support plans to completed that haven't been updated
                    var supportPlansReferrals = await GetReferralsAsync(ReferralStateModel.SPRPendingComplete);

                    // The same upload check is run for support plan reviews waiting in
                    // `SPRPendingComplete`, this time through the support plan repository.
                    if (supportPlansReferrals.Any())
                    {
                        await _supportPlanRepository.CheckIfSuccessfullyUploaded(supportPlansReferrals, updateStatus: false);
                    }

                    // check in referrals in the Removed state.
                    await CheckInRemovedReferralsAsync();

                    // Upload referrals waiting to be uploaded and check them in.
                    var pendingUploads = await _dataRepository.GetByStateAsync([ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATCompletedPendingUpload),
                                                                                ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATCancelledPendingUpload)]);

                    // Completed and cancelled referrals waiting for upload are set up and sent one
                    // at a time. Each one is checked in only when its upload reports success; a
                    // failed one stays in its pending state for the next sync.
                    if (pendingUploads is not null && pendingUploads.Any())
                    {
                        foreach (var pendingUpload in pendingUploads)
                        {
                            var pendingReferral = pendingUpload.ToIATReferralModel();

                            await pendingReferral.PostInstanceSetup(_assessmentRepository,
                                                                    _versionRepository,
                                                                    _supportPlanRepository,
                                                                    _supportPlanSummaryRepository,
                                                                    _supportPlanReviewRepository,
                                                                    _userRepository,
                                                                    _pubSubService,
                                                                    _assessmentValidatorFactory,
                                                                    _lovsManager);

                            if (await UpdateServerAsync(pendingReferral))
                            {
                                await _iatAssessmentRepository.CheckInAsync(pendingReferral.ReferralId);
                            }
                        }
                    }

                    // Get the list of referrals from the server that we have access to
                    var serverAssessments = await _iatAssessmentRepository.GetAssessmentsFromServerAsync(_authenticationManager.User.Id,
                                                                                               await GetCancelledAssessmentsAsync(),
                                                                                               100,
                                                                                               referralId);

                    // A null list means the server call failed, which is different from an empty
                    // list. The method stops here without pruning anything locally.
                    if (serverAssessments == null)
                    {
                        return false;
                    }

                    // When a single referral was asked for and the server did not return it, a
                    // regular referral is marked `ConflictedUpdateOnServer` and saved with its
                    // dirty flags cleared. That covers the case where the device no longer owns
                    // it.
                    if (!string.IsNullOrEmpty(referralId) && !serverAssessments.Any(x => x.AssessmentReferral.ID == referralId))
                    {
                        var data = await _dataRepository.GetAsync(referralId);
                        var model = data?.ToIATReferralModel();

                        if (model is { IsSupportPlanReview: false })
                        {
                            model.State = ReferralStateModel.ConflictedUpdateOnServer;
                            model.ClearDirty();
                            await UpdateReferralAsync(model);
                        }

                        // This pattern also matches a null model, so the sync stops with false
                        // unless a support plan review record exists. Such a review goes on to the
                        // normal update below.
                        if (model is not { IsSupportPlanReview: true })
                        {
                            return false;
                        }
                    }

                    // Update self managed user assessment type
                    foreach (var referral in serverAssessments.Where(x => x.AssessmentReferral.IsSelfReferral && x.Assessments.Any(a => string.IsNullOrWhiteSpace(a.Type))))
                    {
                        // Self-referral assessments arrive with a blank `Type` in some cases; they
                        // inherit the referral's assessment type so that later mapping sees a
                        // type.
                        foreach (var assessment in referral.Assessments.Where(a => string.IsNullOrWhiteSpace(a.Type)))
                        {
                            assessment.Type = referral.AssessmentReferral.AssessmentType;
                        }
                    }

                    // Only server entries whose first assessment has one of five active statuses
                    // are kept. An entry with no assessments has a null status and is dropped.
                    var validatedServerAssessments = serverAssessments.Where(x =>
                    {
                        var status = x.Assessments.FirstOrDefault()?.Status;

                        // Stop validation failures
                        return status is not null &&
                            (status == EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination.ToDescriptionString() ||
                             status == EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress.ToDescriptionString() ||
                             status == EpisodeAssessmentStatusTypeModel.InProgress.ToDescriptionString() ||
                             status == EpisodeAssessmentStatusTypeModel.Triage.ToDescriptionString() ||
                             status == EpisodeAssessmentStatusTypeModel.TriageCompleted.ToDescriptionString());
                    });

                    // Add any new referrals, update any new values
                    foreach (var assessment in validatedServerAssessments)
                    {
                        // Each kept entry either updates the matching local record or, when none
                        // exists, is added as a new one. The entries are processed one after
                        // another, not in parallel.
                        await UpdateExistingReferrals(assessment);
                    }

                    // Return early if we're only checking one referral
                    if (!string.IsNullOrEmpty(referralId))
                    {
                        // The pruning below compares the whole local store against the server
                        // list. It is therefore only run for a full sync, where that list is
                        // complete.
                        return true;
                    }

                    // Materialised once so that each `Contains` check below searches this list
                    // instead of running the filter again.
                    var serverReferralIds = validatedServerAssessments.Select(x => x.AssessmentReferral.ID).ToList();
                    // Support plan reviews are skipped here, so this pass never conflicts or
                    // deletes them. It only looks at regular referrals.
                    foreach (var data in (await _dataRepository.GetAsync()))
                    {
                        var current = data.ToIATReferralModel();
                        if (current.IsSupportPlanReview)
                        {
                            continue;
                        }

                        var id = current.EpisodeId;
                        var referralId = current.ReferralId;

                        // remove checkedout but unallocated referrals
                        if (current.IsDownloaded && !serverReferralIds.Contains(referralId) && id != null)
                        {
                            // A referral downloaded to this device that the server no longer lists
                            // for this user is marked conflicted, not deleted. The next sync that
                            // returns it again can check it back out.
                            current.State = ReferralStateModel.ConflictedUpdateOnServer;
                            current.ClearDirty();
                            await UpdateReferralAsync(current);

                            continue;
                        }

                        // Remove anything that has gone stale and hasn't been uploaded.
                        if ((current.State == ReferralStateModel.IATCreatedOffline ||
                            current.State == ReferralStateModel.IATAcceptedSPRWIP ||
                            current.State == ReferralStateModel.IATNewVersion) && !serverReferralIds.Contains(referralId))
                        {
                            // Locally created, new-version or support-plan work-in-progress
                            // records that the server does not know about are deleted from the
                            // device, including any unsent local changes.
                            await _dataRepository.DeleteAsync(current.Id);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure in the sync is logged twice, as a message and as an exception,
                    // and then reported as a false result instead of being thrown to the caller.
                    Logger.Error($"Failed to synchronise IAT referrals. {ex.Message}");
                    Logger.Exception(ex);
                }

                return false;
            }, cancellationToken.Value).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks in each referral that `RemoveAsync` marked as `SelfReferralRequestRemoved`. Each
        /// record is removed from the device only if its own check-in succeeds.
        /// </summary>
        private async Task CheckInRemovedReferralsAsync()
        {
            var referrals = await GetReferralsAsync(ReferralStateModel.SelfReferralRequestRemoved);

            if (referrals.Any())
            {
                foreach (var referral in referrals)
                {
                    await CheckInReferralAsync(referral);
                }
            }
        }

        /// <summary>
        /// Returns false for a null referral. Support plan reviews are checked in by their review
        /// repository and other referrals by the IAT repository using `referral.Id`. The local
        /// record is deleted only after a successful check-in.
        /// </summary>
        private async Task<bool> CheckInReferralAsync(IATReferralModel referral)
        {
            var success = false;

            if (referral is not null)
            {
                if (referral.IsSupportPlanReview)
                {
                    success = await _supportPlanReviewRepository.CheckInAsync(referral);

                    if (success)
                    {
                        await _dataRepository.DeleteAsync(referral.Id);
                    }
                }
                else
                {
                    success = await _iatAssessmentRepository.CheckInAsync(referral.Id);

                    if (success)
                    {
                        await _dataRepository.DeleteAsync(referral.Id);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Merges one server entry into local storage. An existing record is updated and may change
        /// state; a missing record is created, unless its status is outside the active set.
        /// </summary>
        private async Task UpdateExistingReferrals(AssessmentsServiceModel assessment)
        {
            var source = assessment.Assessments?.FirstOrDefault();

            if (source is null)
            {
                // empty entry some where?
                return;
            }

            // `status` can be null when the server text matches no known status, and `nsafVersion`
            // is compared with 12.1 below to choose between the outdated and new-version states.
            var status = EpisodeAssessmentStatusTypeModelMapper.FromDescriptionString(source.Status);
            var nsafVersion = Toolbox.Mobile.Core.Extensions.StringExtensions.GetMajorVersionNumber(source.NsafVersionNumber);

            var data = await _dataRepository.GetAsync(assessment.AssessmentReferral.AssessmentReferralId);

            if (data is not null)
            {
                var referral = data.ToIATReferralModel();

                // A locally `Removed` referral is not touched by server data, and a found record
                // never falls through to the create path below.
                if (referral.State != ReferralStateModel.Removed)
                {
                    var shouldSave = referral.UpdateReferral(assessment);
                    // The dirty flag is read from the stored data, not from the model, because
                    // `UpdateReferral` can mark the model dirty while it applies server values.
                    var wasDirty = data.IsDirty;

                    // When the device holds unsent edits, only `UpdateReferral`'s changes are
                    // applied. The client update and every state transition below are skipped, so
                    // local work is not overwritten.
                    if (!wasDirty)
                    {
                        if (referral.IsDirty)
                        {
                            referral.ClearDirty();
                        }

                        // `|=` keeps a save that is already needed even when the client update
                        // reports no change.
                        shouldSave |= referral.UpdateClient(assessment);

                        // Conflicted referrals need resolving by checking out as something this assessor owns.
                        if (referral.State == ReferralStateModel.ConflictedUpdateOnServer)
                        {
                            // A conflicted referral is first moved to `ReallocatedPendingCheckout`
                            // and then checked out again. If the checkout fails it falls back to
                            // `DownloadAdditional`, and either way the record is saved.
                            referral.State = ReferralStateModel.ReallocatedPendingCheckout;

                            var checkedOut = await _iatAssessmentRepository.CheckoutAsync(referral.ReferralId);

                            if (!checkedOut)
                            {
                                referral.State = ReferralStateModel.DownloadAdditional;
                            }

                            Logger.Info($@"ClientRepository.CheckClientReassignedFromReferral: An assessment for {referral.Client.FullName}, Id:{referral.Client.Id} was allocated to another assessor after being downloaded to this device, it is now reallocated back to this assessor, We are checking in the assessment which {(checkedOut ? "succeeded," : "failed, setting client record to DownloadAdditional to address the issue")}");

                            shouldSave = true;
                        }

                        // A record marked as a new version whose server version is 12.1 or below
                        // is moved to `IATOutdatedResubmitRequired`.
                        if (referral.State == ReferralStateModel.IATNewVersion && nsafVersion <= 12.1)
                        {
                            referral.State = ReferralStateModel.IATOutdatedResubmitRequired;

                            shouldSave = true;
                        }

                        // A record holding an assessment whose state counts as downloaded, while
                        // the model reports it as not downloaded, needs reallocation.
                        // `CheckedInUploaded` and `ReallocatedPendingCheckout` are excluded from
                        // this rule.
                        if (data.Assessment is not null &&
                            referral.State is not ReferralStateModel.CheckedInUploaded &&
                            referral.State is not ReferralStateModel.ReallocatedPendingCheckout &&
                            referral.IsDownloadedByState && !referral.IsDownloaded)
                        {
                            referral.State = ReferralStateModel.SPRReAllocationRequired;

                            shouldSave = true;
                        }

                        // This check runs last, so it overrides every state chosen above. For
                        // example, a conflicted referral whose version value is 13 ends up as
                        // `IATNewVersion`, not `ReallocatedPendingCheckout`, although the checkout
                        // call has already been made.
                        if (nsafVersion > 12.1)
                        {
                            referral.State = ReferralStateModel.IATNewVersion;

                            shouldSave = true;
                        }

                        // After a merge without local edits, the saved record is left clean, so it
                        // does not show up in `GetReferralsPendingBackupAsync`.
                        referral.ClearDirty();
                    }

                    if (shouldSave)
                    {
                        await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
                    }

                    Logger.Debug($"Checked existing disk values: {referral.ReferralId}, {referral.Client?.FullName}, {referral.Assessment?.Status.ToDescriptionString()}, {referral.Assessment?.AssessmentType.ToDescriptionString()}");
                }

                // no op
                return;
            }

            var change = assessment.AssessmentReferral;
            var client = change.Client;

            // A new record is only created for the five active statuses. A status that could not
            // be parsed (null) is not skipped and is still added.
            if (status.HasValue &&
                status != EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination &&
                status != EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress &&
                status != EpisodeAssessmentStatusTypeModel.InProgress &&
                status != EpisodeAssessmentStatusTypeModel.Triage &&
                status != EpisodeAssessmentStatusTypeModel.TriageCompleted)
            {
                Logger.Info($@"Skipping due to assessment status: {change.AssessmentReferralId}, {client.FirstName} {client.LastName}, {status?.ToDescriptionString()}, {source.Type}");

                return;
            }

            var model = change.ToIATReferralModel();
            var assessmentModel = source.ToEpisodeAssessmentModel();

            assessmentModel.Id = change.EpisodeID;

            model.Assessment = assessmentModel;

            // The client saved on the device, when present, replaces the client that came with the
            // server referral. This keeps the record linked to the local client object.
            var reloadClient = await _clientRepository.GetClientAsync(change.ClientId);

            if (reloadClient is not null)
            {
                model.Client = reloadClient;
            }

            Logger.Debug($"Adding: {change.AssessmentReferralId}, {client.FirstName} {client.LastName}, {status?.ToDescriptionString()}, {source.Type}");

            // New records from the server start clean, so they are not treated as local changes
            // waiting for backup.
            model.ClearDirty();

            await _dataRepository.UpsertAsync(model.ToIATReferralDataModel());
        }

        /// <summary>
        /// Builds one summary per outlet name from every stored referral. Returns an empty list
        /// when storage is empty.
        /// </summary>
        public async Task<IEnumerable<IATOutletModel>> GetAssessmentOutletsAsync()
        {
            var data = await _dataRepository.GetAsync();

            var outlets = new List<IATOutletModel>();

            if (data is not null && data.Any())
            {
                foreach (var grp in data.GroupBy(src => src.OutletName))
                {
                    // `OutletId` is taken from the first record in the group. `DueDate` starts as
                    // the latest non-null due date, for example 3 May over 1 May, before
                    // `CalculateDueDate` runs.
                    var model = new IATOutletModel
                    {
                        OutletName = grp.Key,
                        OutletId = grp.First().OutletId,
                        DueDate = grp.Where(a => a.DueDate != null).OrderByDescending(a => a.DueDate).FirstOrDefault()?.DueDate,
                        ReferralCount = grp.Count()
                    };

                    var items = grp.ToList();

                    // Calculate referral counts by category
                    model.Stats = CalculateReferralCounts(items);

                    // The flag is set when any referral in the group has a non-empty end-of-life
                    // pathway value.
                    model.HasEndOfLife = grp.Any(r => !string.IsNullOrEmpty(r.EndOfLifePathway));

                    model.CalculateDueDate();

                    outlets.Add(model);
                }
            }

            return outlets;
        }

        /// <summary>
        /// Deletes `CheckedInUploaded` records more than one day after their successful upload. A
        /// record uploaded 30 hours ago (1.25 days) is removed, while one uploaded exactly 24 hours
        /// ago (1.0) is kept. Records without an upload time are never removed here. Errors are
        /// logged and give false.
        /// </summary>
        public async Task<bool> RemoveUploadedReferralsAsync()
        {
            try
            {
                var now = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;

                //get all the referrals that are in CheckedInUploaded
                var referrals = await _dataRepository.GetByStateAsync([ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.CheckedInUploaded)]);

                //remove the referrals that have been uploaded more than a day ago
                foreach (var referral in referrals.Where(x => x.SuccessfullyUploadedTime is not null && (now - x.SuccessfullyUploadedTime.Value).TotalDays > 1))
                {
                    await _dataRepository.DeleteAsync(referral);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);

                return false;
            }

            return true;
        }

        public async Task<IEnumerable<CancelledAssessmentServiceModel>> GetCancelledAssessmentsAsync()
        {
            var cancelledReferrals = await _dataRepository.GetByStateAsync([ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.SelfReferralCancelled), ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.IATChangedClient), ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.SelfReferralRequestReauthorisationPending)]);

            // Every record in the three cancel-type states is reported with the
            // `SelfReferralCancelled` status string, whatever its local state. The projection is
            // lazy and runs each time the result is enumerated.
            return cancelledReferrals.Select(x => new CancelledAssessmentServiceModel
            {
                ReferralId = x.Id,
                AssessmentId = x.Assessment.ServerAssessmentId,
                Status = ReferralStateModelMapper.ToDescriptionString(ReferralStateModel.SelfReferralCancelled),
                StatusReason = x.Assessment.StatusReason,
                StatusComment = x.StatusDescriptionOther
            });
        }

        /// <summary>
        /// Null and empty input both give an empty list. Each mapped referral is set up in
        /// sequence, awaiting one `PostInstanceSetup` before starting the next.
        /// </summary>
        private async Task<IEnumerable<IATReferralModel>> Map(IEnumerable<IATReferralDataModel> referrals)
        {
            if (referrals is null || !referrals.Any())
            {
                return [];
            }

            List<IATReferralModel> referralModels = [.. referrals.Select(x => x.ToIATReferralModel())];

            // Force post instance setup after mapping rather than direct mapper execution to ensure that all dependencies are filled. 
            foreach (var referral in referralModels)
            {
                await referral.PostInstanceSetup(_assessmentRepository,
                                                  _versionRepository,
                                                  _supportPlanRepository,
                                                  _supportPlanSummaryRepository,
                                                  _supportPlanReviewRepository,
                                                  _userRepository,
                                                  _pubSubService,
                                                  _assessmentValidatorFactory,
                                                  _lovsManager);
            }

            return referralModels;
        }

        /// <summary>
        /// Synchronise a single referral from the server. Checks for client and assessment only at this point in time.
        /// This one releads out of the assessment for key details while creating a new one everytime
        /// as depending on the data, the assessment might be totally new.
        /// </summary>
        public async Task<bool> UpdateReferralFromWebService(IATReferralModel referral)
        {
            try
            {
                // The lookup uses the referral id, the client id and the server assessment id. A
                // result without an `ID` or `AssessmentId` counts as a failure and nothing is
                // saved.
                var referralInfo = await _referralService.GetReferral(referral.ReferralId, referral.ClientId, referral.Assessment.ServerAssessmentId);

                if (referralInfo is null || string.IsNullOrEmpty(referralInfo.ID) || string.IsNullOrEmpty(referralInfo.AssessmentId))
                {
                    Logger.Error(() => $"ReferralService.GetReferral returned nothing for clientId: {referral.ReferralId}");
                    return false;
                }

                referral.Id = referralInfo.ID;
                referral.CanConvertToComprehensiveAssessment = referralInfo.CanConvertToComprehensiveAssessment;
                referral.Assessment.ServerAssessmentId = referralInfo.AssessmentId;

                referral.FirstIntervention ??= new FirstInterventionModel();

                // First-intervention values from the server only fill gaps. A date, outcome or
                // timing already held locally is kept.
                referral.FirstIntervention.Date ??= referralInfo.DateOfFirstIntervention;

                if (string.IsNullOrWhiteSpace(referral.FirstIntervention.Outcome))
                {
                    referral.FirstIntervention.Outcome = referralInfo.FirstInterventionOutcome;
                }

                if (string.IsNullOrWhiteSpace(referral.FirstIntervention.Timing))
                {
                    referral.FirstIntervention.Timing = referralInfo.FirstInterventionTiming;
                }

                // KPI values, by contrast, are always taken from the server. The same `KpiDueDate`
                // becomes both the KPI due date and the referral's own `DueDate`.
                referral.Kpi ??= new();
                referral.Kpi.DueDate = referralInfo.KpiDueDate;
                referral.DueDate = referralInfo.KpiDueDate;
                referral.Kpi.Milestone = referralInfo.KpiMilestone;
                referral.Kpi.Priority = referralInfo.Priority;
                referral.Kpi.AssessmentSetting = referralInfo.AssessmentSetting;
                referral.Kpi.AssessmentType = referral.AssessmentType;

                referral.SetAcceptanceDate(referralInfo.AcceptanceDate, _kpiRepository);
                referral.SetIssuedDate(referralInfo.IssueDate);

                // After this block `AssessmentSetting` always equals the server's value. When the
                // values already match and the client is saved, there is nothing to copy.
                if (referral.AssessmentSetting != referralInfo.AssessmentSetting || !referral.Client.IsSavedClient)
                {
                    //Keeping consistency of RE with client assessment setting
                    referral.AssessmentSetting = referralInfo.AssessmentSetting;
                }

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

                return true;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);

                return false;
            }
        }

        /// <summary>
        /// Cancels the referral's current stage and records a consent entry when a reason for
        /// missing consent is given. The outcome depends on the assessment status, and the result
        /// is only saved locally.
        /// </summary>
        public async Task<bool> CancelAssessmentAsync(IATReferralModel referral,
                                                      string assessmentReason,
                                                      string? referralReason = null,
                                                      string? consentNotProvidedReason = null)
        {
            // Consent type example: a `TriageCompleted` or `InProgress` assessment gives "Provided
            // for assessment", while `Triage` or any other status gives "Provided for triage".
            var consentType = referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.TriageCompleted.ToDescriptionString() || referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.InProgress.ToDescriptionString()
                ? "Provided for assessment"
                : "Provided for triage";
            var isUntriaged = referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination.ToDescriptionString() || referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress.ToDescriptionString();

            // In-progress or untriaged assessments become `Cancelled` with state
            // `IATChangedClient`, which the next sync reports through
            // `GetCancelledAssessmentsAsync`. An untriaged assessment also loses all its answers
            // and uses a fixed consent reason.
            if (referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.InProgress.ToDescriptionString() || isUntriaged)
            {
                if (isUntriaged)
                {
                    referral.Assessment.Assessment.Answers.Clear();
                }

                referral.Assessment.StatusReason = isUntriaged ? "Client does not consent" : referralReason;
                referral.Assessment.CompletionReason = isUntriaged ? "Client does not consent" : referralReason;
                referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.Cancelled;
                referral.Assessment.StatusComments = assessmentReason;
                referral.State = ReferralStateModel.IATChangedClient;
                referral.Status = ReferralStatusModel.Cancelled;
                referral.StatusReason = ReferralStatusReasonModel.Other;
                referral.StatusDescriptionOther = consentNotProvidedReason;
            }
            else
            {
                // Any other status, for example `Triage`, becomes `TriageCancelled` or
                // `AssessmentCancelled` in `IATCancelledPendingUpload`. `SyncAsync` uploads that
                // state and then checks the referral in.
                var isTriage = referral.Assessment.Status.ToDescriptionString() == EpisodeAssessmentStatusTypeModel.Triage.ToDescriptionString();
                referral.State = ReferralStateModel.IATCancelledPendingUpload;
                referral.Status = ReferralStatusModel.Declined;
                referral.Assessment.Status = isTriage ? EpisodeAssessmentStatusTypeModel.TriageCancelled : EpisodeAssessmentStatusTypeModel.AssessmentCancelled;
                referral.Assessment.StatusReason = referralReason;
                referral.Assessment.CompletionReason = isTriage ? referralReason : "Client does not consent";
                referral.Assessment.StatusComments = assessmentReason;
                referral.StatusReason = ReferralStatusReasonModel.Other;
                referral.StatusDescriptionOther = consentNotProvidedReason;
            }

            if (!string.IsNullOrWhiteSpace(consentNotProvidedReason))
            {
                // The search uses the status just assigned above, so it only finds a consent
                // already recorded for the cancelled status. Otherwise a new consent entry is
                // added.
                var consent = referral.Assessment.Consents?.FirstOrDefault(x => x.Status == referral.Assessment.Status);

                if (consent is not null)
                {
                    consent.Reason = consentNotProvidedReason;
                    consent.Comments = assessmentReason;
                    consent.ObtainedBy = "Consent was not given";
                    consent.Type = consentType;
                }
                else
                {
                    referral.Assessment.Consents ??= new ObservableRangeCollection<AssessmentConsentModel>();
                    consent = new AssessmentConsentModel
                    {
                        Status = referral.Assessment.Status,
                        Reason = consentNotProvidedReason,
                        Comments = assessmentReason,
                        ObtainedBy = "Consent was not given",
                        Type = consentType
                    };

                    referral.Assessment.Consents.Add(consent);
                }

                // An existing start date is kept. The end date is always reset to now.
                consent.StartDate ??= DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                consent.EndDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
            }

            await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

            return true;
        }

        /// <summary>
        /// Returns null when the service returns nothing; otherwise the mapped result of the
        /// created referral.
        /// </summary>
        public async Task<CreateReferralResultModel> CreateReferralFromWebService(string id, string refPriority, string refReason, string assessmentType, string outletId, string assessmentSetting, string endOfLifePathway = null)
        {
            CreateReferralResultModel returnModel = null;

            var serviceResult = await _referralService.CreateReferralDetailAsync(id, refPriority, refReason, assessmentType, outletId, assessmentSetting, endOfLifePathway);

            if (serviceResult is not null)
            {
                returnModel = serviceResult.ToCreateReferralResultModel();
            }

            return returnModel;
        }

        /// <summary>
        /// Converts the assessment type through the IAT repository. A saved client's referral is
        /// then written locally only, while any other referral is uploaded with the status check
        /// skipped, and that upload decides the return value.
        /// </summary>
        public async Task<bool> ConvertAssessmentTypeAsync(IATReferralModel referral,
            AssessmentTypeModel assessmentType, string changedByAssessorId,
            string changedByAssessorPositionId,
            string changedByAssessorFirstName,
            string changedByAssessorLastName,
            string supervisingAssessorId,
            string supervisingAssessorFirstName,
            string supervisingAssessorLastName,
            string reason,
            string comments,
            DateTimeOffset? changedOn = null)
        {
            await _iatAssessmentRepository.ConvertAssessmentType(referral, assessmentType, changedByAssessorId, changedByAssessorPositionId, changedByAssessorFirstName, changedByAssessorLastName, supervisingAssessorId, supervisingAssessorFirstName, supervisingAssessorLastName, reason, comments, changedOn);

            // For offline mode, upload referral can be skipped as we will be doing it during triage completion
            if (referral.Client.IsSavedClient)
                return await UpdateReferralAsync(referral, false);
            else
                return await UpdateServerAsync(referral, true);
        }

        /// <summary>
        /// Does nothing and returns false unless the referral is a support plan review in
        /// `SPRPendingCommencement`. In that case it moves the referral into the in-progress review
        /// states and returns the review repository's result. Exceptions are logged and rethrown.
        /// </summary>
        public async Task<bool> CommenceSupportPlanReviewAsync(IATReferralModel referral)
        {
            var result = false;

            try
            {
                if (referral.IsSupportPlanReview && referral.State is ReferralStateModel.SPRPendingCommencement)
                {
                    // move to offline in process
                    referral.State = ReferralStateModel.AcceptedPendingCheckout;
                    referral.Status = ReferralStatusModel.AcceptedPendingCheckout;

                    referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress;

                    result = await _supportPlanReviewRepository.StartSupportPlanReviewAsync(referral);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// This function is called to commence an Urgent referrals as a real assessment (skipping triage)
        /// </summary>
        public async Task<bool> CommenceUrgentServicesAsync(IATReferralModel referral)
        {
            try
            {
                // From `AssessmentPendingDetermination` the referral becomes accepted and its
                // assessment status becomes `SupportPlanReviewInProgress`. From `TriageCompleted`
                // only the state changes. Any other status is saved and uploaded unchanged.
                if (referral.Assessment.Status is EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination)
                {
                    // move to offline in process
                    referral.State = ReferralStateModel.AcceptedPendingCheckout;
                    referral.Status = ReferralStatusModel.Accepted;

                    referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.SupportPlanReviewInProgress;
                }
                else if (referral.Assessment.Status is EpisodeAssessmentStatusTypeModel.TriageCompleted)
                {
                    // move to offline in process
                    referral.State = ReferralStateModel.AcceptedPendingCheckout;
                }

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
                // The upload is started without being awaited. The method goes on and returns true
                // while the upload runs, and the upload's result is not read here.
                UpdateServerAsync(referral, true);

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Starts triage. It records consent, builds the question set, applies default answers,
        /// saves locally and starts an upload. The method throws `InvalidVersionException` when no
        /// UI version exists for the referral date, and logs and rethrows any other exception.
        /// </summary>
        public async Task<bool> CommenceTriageAsync(IATReferralModel referral,
                                                    string consentProvidedBy,
                                                    bool prepopulateFromTriage = false,
                                                    bool prepopulateFromAssessment = false)
        {
            try
            {
                // check validaty of UIVersionModel
                var uiVersion = await _versionRepository.GetUIVersionAsync(referral);

                if (uiVersion == null)
                {
                    throw new Exceptions.InvalidVersionException("Could not create assessment due to unable to find a valid Assessment version for the referral date " + referral.VersionDateValue.ToString("dd MMM yyyy HH mm zzz"));
                }

                // move to offline started
                referral.State = ReferralStateModel.AcceptedPendingCheckout;
                referral.Status = ReferralStatusModel.Assessing;
                referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.Triage;
                // The consent lookup uses the `Triage` status just assigned. An existing triage
                // consent is restarted with a new obtainer; otherwise a new one is added.
                var consent = referral.Assessment.Consents?.FirstOrDefault(x => x.Status == referral.Assessment.Status);

                if (consent is not null)
                {
                    consent.StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                    consent.ObtainedBy = consentProvidedBy;
                }
                else
                {
                    referral.Assessment.Consents ??= new ObservableRangeCollection<AssessmentConsentModel>();

                    referral.Assessment.Consents.Add(new AssessmentConsentModel
                    {
                        Status = referral.Assessment.Status,
                        StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime,
                        ObtainedBy = consentProvidedBy
                    });
                }

                referral.Assessment.Assessment.IsLoading = true;

                // Questions are cached only when the referral is on end-of-life pathway Part A.
                // `GetValueOrDefault` turns a missing pathway into the enum's default value.
                await referral.Assessment.Assessment.SetupQuestions(referral.IsEndOfLifePathway,
                                                                         referral.IsECPathway,
                                                                         referral.OutletId,
                                                                         _questionRepository,
                                                                         _userRepository,
                                                                         _lovsManager,
                                                                         storeInCache: referral.EndOfLifePathway.GetValueOrDefault() == EndOfLifePathwayTypeModel.PartA);

                referral.SetAssessmentDefaultAnswers(referral.Assessment.Assessment, _authenticationManager, true, null, await _lovsManager.GetAsync());

                // Without either prepopulate option, triage answers are cleared after the defaults
                // are applied, so only prepopulated and attribute-flagged questions keep values.
                if (!(prepopulateFromAssessment || prepopulateFromTriage))
                {
                    ClearTriageAnswers(referral);
                }

                if (referral.IsEndOfLifePathway)
                {
                    // On the end-of-life pathway, the recommended assessor type defaults to
                    // "Clinical" when blank. `CompleteTriageAsync` then maps that answer to the
                    // comprehensive eligibility text.
                    var recommendedAssessmentAnswer = referral.Assessment.Assessment.Answers.FirstOrDefault(x => x.Question?.ServerId == "client_TypeOfAssessorRecommendedTriage");

                    if (recommendedAssessmentAnswer is not null)
                    {
                        if (string.IsNullOrWhiteSpace(recommendedAssessmentAnswer.AnswerValue))
                        {
                            recommendedAssessmentAnswer.AnswerValue = "Clinical";
                        }
                    }
                }

                // The assessment is marked dirty before saving so the upload and backup paths
                // treat it as changed.
                referral.Assessment.Assessment.IsDirty = true;

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

                referral.Assessment.Assessment.IsLoading = false;

                UpdateServerAsync(referral, true);

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Maps an assessor type answer to its eligibility text. For example, "Non-Clinical" gives
        /// "Home Support (non-clinical) assessment required". Null, empty or unknown values give an
        /// empty string.
        /// </summary>
        private string GetAssessmentEligibilityTriageAnswer(string? assessorTypeAnswer)
        {
            var answer = string.Empty;

            if (!string.IsNullOrEmpty(assessorTypeAnswer))
            {
                switch (assessorTypeAnswer)
                {
                    case "Clinical":
                        answer = "Comprehensive (clinical) assessment required";
                        break;
                    case "Non-Clinical":
                        answer = "Home Support (non-clinical) assessment required";
                        break;
                    case "Not eligible for assessment":
                        answer = "Not eligible for an aged care assessment";
                        break;
                }
            }

            return answer;
        }

        /// <summary>
        /// Finishes triage: stamps the completion date, sets eligibility from the recommended
        /// assessor type, marks the finalise answer, saves, and uploads when online. It returns
        /// false only when a regular referral lacks the needed answers, and throws on an unknown
        /// assessor type.
        /// </summary>
        public async Task<bool> CompleteTriageAsync(IATReferralModel referral)
        {
            try
            {
                if (referral.Assessment is not null)
                {
                    referral.Assessment.TriageCompletionDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                }

                // Assessor Recommended
                var referralAssessmentType = referral.Assessment?.Assessment?.GetAnswer("client_TypeOfAssessorRecommendedTriage");

                // Eligibility status - Triage
                var referralAssessmentEligibility = referral.Assessment?.Assessment?.GetAnswer("client_AssessmentEligibilityTriage");

                // End-of-life referrals complete triage whatever the recommendation. Eligibility
                // text is filled only when both answers exist.
                if (referral.IsEndOfLifePathway)
                {
                    referral.State = ReferralStateModel.TriageCompleted;
                    referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.TriageCompleted;

                    if (referralAssessmentEligibility is not null && referralAssessmentType is not null)
                    {
                        referralAssessmentEligibility.AnswerValue = GetAssessmentEligibilityTriageAnswer(referralAssessmentType.AnswerValue);
                    }
                }
                else
                {
                    // Outside end-of-life, a blank recommendation or a missing eligibility
                    // question stops completion with false, before anything is saved.
                    if (string.IsNullOrWhiteSpace(referralAssessmentType?.AnswerValue) || referralAssessmentEligibility is null)
                    {
                        return false;
                    }

                    switch (referralAssessmentType.AnswerValue)
                    {
                        case "Clinical":
                        case "Non-Clinical":
                            referralAssessmentEligibility.AnswerValue = GetAssessmentEligibilityTriageAnswer(referralAssessmentType.AnswerValue);
                            referral.State = ReferralStateModel.TriageCompleted;
                            referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.TriageCompleted;
                            break;
                        // "Not eligible for assessment" does not complete triage. It cancels the
                        // assessment, declines the referral and moves it to `IATChangedClient`, so
                        // the next sync reports the cancellation.
                        case "Not eligible for assessment":
                            referralAssessmentEligibility.AnswerValue = GetAssessmentEligibilityTriageAnswer(referralAssessmentType.AnswerValue);
                            referral.State = ReferralStateModel.IATChangedClient;
                            referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.Cancelled;
                            referral.Assessment.StatusReason = "Client does not consent";
                            referral.Status = ReferralStatusModel.Declined;
                            referral.StatusReason = ReferralStatusReasonModel.Other;
                            referral.StatusDescription = "Ineligible at Triage";
                            break;
                        default:
                            throw new Exception("No recommended assessment type set in Triage");
                    }
                }

                // The finalise answer is stored as "Yes" with a score of 1 when that question
                // exists in the assessment.
                var finaliseSelection = referral.Assessment?.Assessment?.GetAnswer("global_FinaliseTriage_Bln");

                if (finaliseSelection is not null)
                {
                    finaliseSelection.AnswerValue = "Yes";
                    finaliseSelection.AnswerScore = 1;
                }
                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

                // When online, a cancelled assessment is uploaded with the status check; any other
                // outcome skips it. Offline, the local save alone counts as success.
                if (_connectivityService.IsOnline)
                {
                    return await UpdateServerAsync(referral, referral.Assessment.Status != EpisodeAssessmentStatusTypeModel.Cancelled);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Starts the full assessment. It mirrors `CommenceTriageAsync` but uses status
        /// `InProgress`, assessment consent and Part B caching, and it saves locally without
        /// starting an upload.
        /// </summary>
        public async Task<bool> CommenceAssessmentAsync(IATReferralModel referral, string consentProvidedBy, bool populateFromTriage = false, bool prepopulateFromAssessment = false)
        {
            try
            {
                // check validaty of UIVersionModel
                var uiVersion = await _versionRepository.GetUIVersionAsync(referral);

                if (uiVersion == null)
                {
                    throw new Exceptions.InvalidVersionException("Could not create assessment due to unable to find a valid Assessment version for the referral date " + referral.VersionDateValue.ToString("dd MMM yyyy HH mm zzz"));
                }

                // move to offline started
                referral.State = ReferralStateModel.AcceptedPendingCheckout;
                referral.Status = ReferralStatusModel.Assessing;
                referral.Assessment.Status = EpisodeAssessmentStatusTypeModel.InProgress;
                // The search uses status `InProgress`. A matching consent is restarted and retyped
                // as assessment consent; otherwise a new assessment consent is added.
                var consent = referral.Assessment.Consents?.FirstOrDefault(x => x.Status == referral.Assessment.Status);

                if (consent is not null)
                {
                    consent.StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                    consent.ObtainedBy = consentProvidedBy;
                    consent.Type = "Provided for assessment";
                }
                else
                {
                    referral.Assessment.Consents ??= new ObservableRangeCollection<AssessmentConsentModel>();

                    referral.Assessment.Consents.Add(new AssessmentConsentModel
                    {
                        Status = referral.Assessment.Status,
                        StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime,
                        ObtainedBy = consentProvidedBy,
                        Type = "Provided for assessment"
                    });
                }

                referral.Assessment.Assessment.IsLoading = true;

                await referral.Assessment.Assessment.SetupQuestions(
                    referral.IsEndOfLifePathway,
                    referral.IsECPathway,
                    referral.OutletId,
                    _questionRepository,
                    _userRepository,
                    _lovsManager,
                    storeInCache: referral.EndOfLifePathway.GetValueOrDefault() == EndOfLifePathwayTypeModel.PartB);

                referral.SetAssessmentDefaultAnswers(referral.Assessment.Assessment, _authenticationManager, true, null, await _lovsManager.GetAsync());

                // Without assessment prepopulation, answers outside the Triage section are
                // removed. With it, answers are kept and their yes/no recommendation answers are
                // turned into support plan recommendations.
                if (!prepopulateFromAssessment)
                {
                    await ClearNonTriageAnswers(referral);
                }
                else
                {
                    await CreateRecommendationsFromAnswersAsync(referral);
                }

                // Triage prepopulation runs after the clearing step above, so the values it copies
                // are not removed by it.
                if (populateFromTriage)
                {
                    referral.PrepopulateAssessmentFromTriage();
                }

                referral.Assessment.Assessment.IsLoading = false;

                referral.Assessment.Assessment.IsDirty = true;

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Maps the yes or no recommendation answers onto general recommendations with the client as the action responsibility.
        /// </summary>
        private async Task CreateRecommendationsFromAnswersAsync(IATReferralModel referral)
        {
            //Copying the answers to recommendtion from triage to assessment as per client's requirement.
            foreach (var answer in referral.Assessment.Assessment.Answers)
            {
                // Only the six listed control ids are handled. A score of exactly 1 adds the
                // matching client recommendation, and any other or missing score removes it.
                if (!string.IsNullOrEmpty(answer.ControlId))
                {
                    switch (answer.ControlId)
                    {
                        case "client_RecommendClientPutInPlaceEmergencyCarePlan_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Develop Emergency Care Plan");
                            break;

                        case "client_RecommendGPCheckUp_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Connect with GP or other health professional");
                            break;

                        case "client_AddConsiderationDecisionMaking_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Gain assistance with decision making");
                            break;

                        case "client_AddConsiderationSmokeAlarm_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Obtain a smoke alarm");
                            break;

                        case "client_AddConsiderationPersonalAlarm_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Investigate getting a Personal Alarm");
                            break;

                        case "client_AddConsiderationEmergencyPlan_Bln":
                            await UpdateGeneralRecommendation(referral, answer.AnswerScore.GetValueOrDefault() == 1, "Client", "Develop a Personal Emergency Plan");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the recommendation only when none exists yet and removes it only when one exists,
        /// so calling it twice with the same flag changes nothing the second time.
        /// </summary>
        private async Task UpdateGeneralRecommendation(IATReferralModel referral, bool addOrRemove, string actionResponsibility, string description)
        {
            var supportPlan = referral.Assessment?.SupportPlan;
            // A match needs the same description, a "Client"-style responsibility and the
            // `OPAUSER` creator. Recommendations entered another way with the same text are never
            // removed by this method.
            var alreadyExist = supportPlan?.GoalsAndRecommendations?.GeneralRecommendations?.Any(a => a.Description == description && a.ActionResponsibilities.Contains(actionResponsibility) && a.CreatedBy == "OPAUSER") ?? false;
            if (addOrRemove && !alreadyExist)
                await _supportPlanRepository.SaveRecommendation(referral, GenerateGeneralRecommendation(actionResponsibility, description), true);
            else if (!addOrRemove && alreadyExist)
                await _supportPlanRepository.RemoveGeneralRecommendationByDescription(referral, description, true);
        }

        /// <summary>
        /// Returns null only for a null responsibility. The callers in this class always pass
        /// "Client".
        /// </summary>
        private RecommendationModel? GenerateGeneralRecommendation(string actionResponsibility, string description)
        {
            RecommendationModel? recommendation = null;

            if (actionResponsibility is not null)
            {
                recommendation = new RecommendationModel
                {
                    RecommendationType = RecommendationTypeModel.General,
                    ActionResponsibilities = [actionResponsibility],
                    Description = description,
                    CreatedBy = "OPAUSER",
                    IsReadOnly = false
                };
            }

            return recommendation;
        }

        /// <summary>
        /// Passes the referral's client and referral id to the client repository as assessment
        /// consent. The user's MHR integration flag is forwarded and is null when there is no user.
        /// </summary>
        public async Task<bool> SetMHRConsentAsync(IATReferralModel referral, bool decision, string decisionProviderFirstName, string decisionProviderLastName, string comments, ConsentObtainedFromTypeModel consentObtainedFrom, ConsentDenialReasonTypeModel? consentDenialReason)
        {
            return await _clientRepository.SetMHRConsentAsync(referral?.Client,
                                                              referral?.ReferralId,
                                                              ConsentSettingTypeModel.AssessmentConsent,
                                                              decision,
                                                              decisionProviderFirstName,
                                                              decisionProviderLastName,
                                                              comments,
                                                              consentObtainedFrom,
                                                              consentDenialReason,
                                                              _authenticationManager.User?.IsMHRIntegrationEnabled);
        }

        /// <summary>
        /// Puts the referral on the end-of-life pathway and always returns true after saving
        /// locally. Support plan reviews are flagged urgent on their review, and other referrals
        /// get the pathway and urgent priority on both the referral and its assessment.
        /// </summary>
        public async Task<bool> SetEOLPathway(IATReferralModel referral,
                                              EndOfLifeFormVerificationTypeModel? endOfLifeFormVerificationSelected,
                                              string endOfLifeDetails,
                                              EndOfLifePathwayTypeModel? endOfLifePathway = null)
        {
            if (referral.IsSupportPlanReview && referral.Assessment?.SupportPlanReview is not null)
            {
                var supportPlanReview = referral.Assessment?.SupportPlanReview;
                if (supportPlanReview is not null)
                {
                    // For a review, the pathway is only written when the review is completed or
                    // cancelled. The details, verification, attention flag and urgent priority are
                    // set whatever the status.
                    if (supportPlanReview.Status is ReviewStatusTypeModel.Completed or ReviewStatusTypeModel.Cancel)
                    {
                        supportPlanReview.EndOfLifePathway = endOfLifePathway ?? EndOfLifePathwayTypeModel.SupportPlanReview;
                    }

                    supportPlanReview.EndOfLifeDetails = endOfLifeDetails;
                    supportPlanReview.EndOfLifeFormVerification = endOfLifeFormVerificationSelected;

                    supportPlanReview.RequestDetail ??= new RequestDetailModel { };
                    supportPlanReview.RequestDetail.AttentionFlag = true;
                    supportPlanReview.RequestDetail.AttentionReason = "End-of-Life Pathway";
                    supportPlanReview.Priority = ReviewPriorityTypeModel.Urgent;
                }
            }
            else
            {
                // A referral that already has a pathway keeps it. The details and priority below
                // are still updated.
                if (!referral.EndOfLifePathway.HasValue)
                {
                    if (referral.Status is ReferralStatusModel.Accepted or ReferralStatusModel.Pending or ReferralStatusModel.AcceptedPendingCheckout or null)
                    {
                        referral.EndOfLifePathway = endOfLifePathway ?? EndOfLifePathwayTypeModel.PartA;
                    }

                    // `&&` binds tighter than `||`, so this reads as either (in progress and
                    // finalised) or triage completed. For example, an accepted referral with
                    // `TriageCompleted` and no explicit pathway first gets `PartA` and then
                    // `PartB`.
                    if (referral.Assessment?.Status == EpisodeAssessmentStatusTypeModel.InProgress &&
                        referral.IsFinalised ||
                        referral.Assessment?.Status == EpisodeAssessmentStatusTypeModel.TriageCompleted)
                    {
                        referral.EndOfLifePathway = endOfLifePathway ?? EndOfLifePathwayTypeModel.PartB;
                    }

                    // An explicit pathway from the caller wins over both defaults above.
                    if (endOfLifePathway is not null)
                    {
                        referral.EndOfLifePathway = endOfLifePathway;
                    }
                }

                // `PriorityOriginal` is overwritten with `Urgent` as well, so both priority fields
                // read `Urgent` afterwards.
                referral.Priority = PriorityModel.Urgent;
                referral.PriorityOriginal = referral.Priority;
                referral.PriorityReason = "End-of-Life Pathway";
                referral.EndOfLifeDetails = endOfLifeDetails;
                referral.EndOfLifeFormVerification = endOfLifeFormVerificationSelected;

                var assessment = referral.Assessment;
                // The assessment takes the caller's pathway if given, and otherwise the
                // referral's, which may be a value kept from before this call.
                assessment.EndOfLifePathway = endOfLifePathway ?? referral.EndOfLifePathway;
                assessment.Priority = referral.Priority;
                assessment.PriorityReason = referral.PriorityReason;
                assessment.EndOfLifeDetails = referral.EndOfLifeDetails;
                assessment.EndOfLifeFormVerification = referral.EndOfLifeFormVerification;
            }

            await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

            return true;
        }

        /// <summary>
        /// Uploads the referral and reports success. Saved clients return true without any upload,
        /// and a `NotConnectedException` is logged and also returns true. Other exceptions reach
        /// the caller.
        /// </summary>
        private async Task<bool> UpdateServerAsync(IATReferralModel referral, bool skipStatusCheck = false)
        {
            if (referral.Client.IsSavedClient)
                return true;

            try
            {
                var assessmentId = await _iatAssessmentRepository.UploadAsync(referral, updateStatus: false, skipStatusCheck);

                // An empty assessment id from the upload means it did not go through.
                if (string.IsNullOrWhiteSpace(assessmentId))
                {
                    return false;
                }

                // With the status check skipped, a returned id counts as success.
                if (skipStatusCheck)
                {
                    return true;
                }

                // Otherwise the server is asked whether the upload landed. A null answer counts as
                // failure.
                var (uploaded, _) = await _iatAssessmentRepository.CheckIfSuccessfullyUploaded(referral, updateStatus: false);

                return uploaded ?? false;
            }
            catch (Toolbox.Mobile.Services.Exceptions.NotConnectedException e)
            {
                Logger.Log(LogLevel.Error, e);
                return true;
            }
        }

        /// <summary>
        /// Counts referrals per category using the categorisation for the current user. A category
        /// with no entry counts as 0, so all seven keys are always present.
        /// </summary>
        private Dictionary<string, int> CalculateReferralCounts(List<IATReferralDataModel> items)
        {
            var categorised = items.Select(x => x.ToIATReferralModel()).ToList().CategoriseReferrals(_authenticationManager);

            return new Dictionary<string, int>
            {
                ["TriageNotStarted"] = categorised.GetValueOrDefault(IATReferralCategoryModel.TriageNotStarted)?.Count ?? 0,
                ["TriageInProgress"] = categorised.GetValueOrDefault(IATReferralCategoryModel.TriageInProgress)?.Count ?? 0,
                ["AssessmentInProgress"] = categorised.GetValueOrDefault(IATReferralCategoryModel.AssessmentInProgress)?.Count ?? 0,
                ["AssessmentNotStarted"] = categorised.GetValueOrDefault(IATReferralCategoryModel.AssessmentNotStarted)?.Count ?? 0,
                ["UrgentServicesPendingTriage"] = categorised.GetValueOrDefault(IATReferralCategoryModel.UrgentServicesPendingTriage)?.Count ?? 0,
                ["SPRInProgress"] = categorised.GetValueOrDefault(IATReferralCategoryModel.SPRInProgress)?.Count ?? 0,
                ["SPRNotStarted"] = categorised.GetValueOrDefault(IATReferralCategoryModel.SPRNotStarted)?.Count ?? 0
            };
        }

        /// <summary>
        /// Removes every answer outside the Triage section unless its question prepopulates from
        /// triage, meaning `PrepopulateWith` starts with "TRIAGE=". The method then loads lists of
        /// values and remaps answers when the assessment has none.
        /// </summary>
        private async Task ClearNonTriageAnswers(IATReferralModel referral)
        {
            var assessment = referral.Assessment.Assessment;

            var answersToRemove = assessment.GetSections()
                                            .Where(x => x.SectionName != "Triage")
                                            .SelectMany(x => x.GetAllQuestions(false))
                                            .Where(x => x.Answer is not null && (string.IsNullOrWhiteSpace(x.PrepopulateWith) || !x.PrepopulateWith.StartsWith("TRIAGE=")))
                                            .Select(x => x.Answer)
                                            .ToList();

            // A single `Reset` notification is raised for the whole removal instead of one event
            // per answer.
            assessment.Answers.RemoveRange(answersToRemove, NotifyCollectionChangedAction.Reset);

            var uiVersion = assessment.UIVersion;
            var loaderMode = referral.IsEndOfLifePathway
                ? QuestionLoaderMode.EndOfLifePathway
                : referral.IsECPathway ? QuestionLoaderMode.ECPathway : QuestionLoaderMode.Default;

            // The version config is loaded with the loader mode matching the pathway. End-of-life
            // takes precedence over the EC pathway.
            if (assessment.AssessmentLovs is null)
            {
                assessment.AssessmentLovs = _questionRepository.GetAssessmentVersionConfig(uiVersion.AssessmentVersionId, uiVersion.UIVersionNumber, assessment.AssessmentType, loaderMode);

                await assessment.SetDynamicLOVs(referral.OutletId, _userRepository, _lovsManager);

                referral.Assessment.Assessment.MapAnswersToQuestions();
            }
        }

        private static void ClearTriageAnswers(IATReferralModel referral)
        {
            // `First` throws when the assessment has no section named "Triage". Questions with a
            // prepopulate rule or attribute id 43 keep their answers, and questions without an
            // answer are skipped by the null check.
            var triageAnswers = referral.Assessment.Assessment.GetSections()
                                        .First(x => x.SectionName == "Triage")
                                        .GetAllQuestions(true)
                                        .Where(x => string.IsNullOrWhiteSpace(x.PrepopulateWith) && !x.QuestionAttributeValues.Any(b => b.QuestionAttributeId == 43))
                                        .Select(q => q.Answer)
                                        .ToList();

            foreach (var answer in triageAnswers)
            {
                answer?.ClearAnswer();
            }
        }

        /// <summary>
        /// Records exceptional circumstances on the assessment, updates consents, rebuilds
        /// questions without caching, saves locally and starts an upload. A null referral or
        /// assessment makes the call do nothing.
        /// </summary>
        public async Task CommenceExceptionalCircumstancesAsync(IATReferralModel referral, string stageCommenced, string consentProvidedBy, string selectedReason, string reasonDescription, string? serviceReferralConsent = null)
        {
            if (referral?.Assessment is not null)
            {
                referral.Assessment.ExceptionalCircumstancesStage = stageCommenced;
                referral.Assessment.ReasonForSkippingAssessment = selectedReason;
                referral.Assessment.ReasonForExceptionalCircumstancesDescription = reasonDescription;

                // Always ensure consents is always initialized
                referral.Assessment.Consents ??= new ObservableRangeCollection<AssessmentConsentModel>();

                // Only the first existing "Provided for service" consent is removed before the new
                // one is added, so repeated calls keep one such entry.
                if (!string.IsNullOrEmpty(serviceReferralConsent))
                {
                    var serviceReferralConsentModel = referral.Assessment.Consents.FirstOrDefault(x => x.Type == "Provided for service");
                    if (serviceReferralConsentModel is not null)
                    {
                        referral.Assessment.Consents.Remove(serviceReferralConsentModel);
                    }

                    referral.Assessment.Consents.Add(new AssessmentConsentModel
                    {
                        Type = "Provided for service",
                        ObtainedBy = serviceReferralConsent,
                        StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime,
                        Status = EpisodeAssessmentStatusTypeModel.Incomplete
                    });
                }

                if (!string.IsNullOrEmpty(consentProvidedBy))
                {
                    var consent = referral.Assessment.Consents?.FirstOrDefault(x => x.Status == referral.Assessment.Status);

                    // Consent is only touched for the two stage values shown. For any other stage,
                    // `consentProvidedBy` is ignored. The lookup uses the assessment's current
                    // status.
                    if (stageCommenced == "Before Triage")
                    {
                        if (consent is not null)
                        {
                            consent.StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                            consent.ObtainedBy = consentProvidedBy;
                        }
                        else
                        {
                            referral.Assessment.Consents.Add(new AssessmentConsentModel
                            {
                                Status = referral.Assessment.Status,
                                StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime,
                                ObtainedBy = consentProvidedBy
                            });
                        }
                    }
                    else if (stageCommenced == "After Triage Before Assessment")
                    {
                        // After triage, the matched or new consent is typed as assessment consent.
                        // Before triage, the type is left unset.
                        if (consent is not null)
                        {
                            consent.StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
                            consent.ObtainedBy = consentProvidedBy;
                            consent.Type = "Provided for assessment";
                        }
                        else
                        {
                            referral.Assessment.Consents.Add(new AssessmentConsentModel
                            {
                                Status = referral.Assessment.Status,
                                StartDate = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime,
                                ObtainedBy = consentProvidedBy,
                                Type = "Provided for assessment"
                            });
                        }
                    }
                }

                referral.Assessment.Assessment.IsLoading = true;

                await referral.Assessment.Assessment.SetupQuestions(referral.IsEndOfLifePathway,
                                                                         referral.IsECPathway,
                                                                         referral.OutletId,
                                                                         _questionRepository,
                                                                         _userRepository,
                                                                         _lovsManager,
                                                                         storeInCache: false);

                // Defaults are applied with the third argument false here, unlike the `true` used
                // when triage or the assessment is commenced.
                referral.SetAssessmentDefaultAnswers(referral.Assessment.Assessment, _authenticationManager, false, null, await _lovsManager.GetAsync());

                // Perform Exceptional circumstances setup
                if (referral.Assessment.Status == EpisodeAssessmentStatusTypeModel.InProgress)
                {
                    // The exceptional circumstances outcome is only set when the assessment is
                    // already `InProgress`.
                    referral.Assessment.IATOutcome = "Exceptional Circumstances";
                }

                referral.Assessment.Assessment.IsDirty = true;

                await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

                referral.Assessment.Assessment.IsLoading = false;

                // The upload is started without being awaited. This method can finish before the
                // upload does, and the upload's result is not checked.
                UpdateServerAsync(referral, true);
            }
        }
    }
}
