using Toolbox.Mobile.Assessments.Mappers;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The IAT assessments of the referrals, on the device and with the server: created offline,
/// uploaded, checked for their upload, checked in and out, converted, and those assigned to the
/// user fetched.
/// </summary>
public class IATAssessmentRepository
{
    private readonly IATReferralDataRepository _dataRepository;
    private readonly VersionRepository _versionRepository;
    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly IConnectivityState _connectivityState;

    public IATAssessmentRepository(IATReferralDataRepository dataRepository, VersionRepository versionRepository, IRestWebService restWebService, EnvironmentHelper environmentHelper, IConnectivityState connectivityState)
    {
        _dataRepository = dataRepository;
        _versionRepository = versionRepository;
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _connectivityState = connectivityState;
    }

    /// <summary>
    /// Gives the referral and its assessment ids where they have none, a loading assessment on
    /// the referral's version, and keeps the referral.
    /// </summary>
    public async Task CreateOfflineAssessmentAsync(IATReferralModel referral)
    {
        referral.Id ??= Guid.NewGuid().ToString();
        referral.Assessment.Id ??= Guid.NewGuid().ToString();
        referral.Assessment.Assessment ??= new AssessmentModel
        {
            Id = referral.Assessment.Id,
            AssessmentType = referral.AssessmentType,
            IsLoading = true,
            UIVersion = await _versionRepository.GetUIVersionAsync(referral)
        };

        await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
    }

    /// <summary>
    /// Uploads the referral with its assessment and answers; the server's assessment id, or null
    /// when refused. With <paramref name="updateStatus"/> the assessment takes the server's status.
    /// Throws NotConnectedException offline.
    /// </summary>
    public async Task<string> UploadAsync(IATReferralModel referral, bool updateStatus, bool skipStatusCheck)
    {
        if (!_connectivityState.IsOnline)
        {
            throw new NotConnectedException("App is not online");
        }

        var upload = new AssessmentsServiceModel
        {
            AssessmentReferral = referral.ToAssessmentReferralServiceModel(),
            Assessments = [referral.Assessment.ToAssessmentServiceModel()]
        };
        var result = await SendAsync<AssessmentUploadResultServiceModel>("upload", upload, HttpMethod.Post);

        if (result?.Success != true)
        {
            return null;
        }

        referral.Assessment.ServerAssessmentId = result.AssessmentId;
        TakeStatus(referral, result, updateStatus);

        return result.AssessmentId;
    }

    /// <summary>
    /// Asks the server whether it has the referral's assessment: null when it could not be asked.
    /// A referral waiting for that answer (pending completion or upload) is then checked in and
    /// uploaded, and kept so.
    /// </summary>
    public async Task<(bool? uploaded, string status)> CheckIfSuccessfullyUploaded(IATReferralModel referral, bool updateStatus)
    {
        if (string.IsNullOrEmpty(referral.Assessment?.ServerAssessmentId))
        {
            return (false, null);
        }

        var result = await SendAsync<AssessmentUploadResultServiceModel>($"{Uri.EscapeDataString(referral.Assessment.ServerAssessmentId)}/status");

        if (result is null)
        {
            return (null, null);
        }

        TakeStatus(referral, result, updateStatus);

        if (result.Success && referral.State is ReferralStateModel.IATPendingComplete or ReferralStateModel.SPRPendingComplete
                                                or ReferralStateModel.IATCompletedPendingUpload or ReferralStateModel.IATCancelledPendingUpload)
        {
            referral.State = ReferralStateModel.CheckedInUploaded;
            referral.SuccessfullyUploadedTime = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;

            await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
        }

        return (result.Success, result.Status);
    }

    public async Task CheckIfSuccessfullyUploaded(IEnumerable<IATReferralModel> referrals, bool updateStatus)
    {
        foreach (var referral in referrals)
        {
            await CheckIfSuccessfullyUploaded(referral, updateStatus);
        }
    }

    /// <summary>
    /// Hands the referral's assessment back to the server.
    /// </summary>
    public async Task<bool> CheckInAsync(string referralId) =>
        (await SendAsync<AssessmentUploadResultServiceModel>($"{Uri.EscapeDataString(referralId)}/checkin", null, HttpMethod.Post))?.Success ?? false;

    /// <summary>
    /// Checks the referral's assessment out to this assessor.
    /// </summary>
    public async Task<bool> CheckoutAsync(string referralId) =>
        (await SendAsync<AssessmentUploadResultServiceModel>($"{Uri.EscapeDataString(referralId)}/checkout", null, HttpMethod.Post))?.Success ?? false;

    /// <summary>
    /// The referrals assigned to the user (at most <paramref name="count"/>, or only the one with
    /// <paramref name="referralId"/>), handing in the cancelled assessments; null when the server
    /// could not be asked.
    /// </summary>
    public Task<List<AssessmentsServiceModel>> GetAssessmentsFromServerAsync(string userId, IEnumerable<CancelledAssessmentServiceModel> cancelledAssessments, int count, string referralId = null) =>
        SendAsync<List<AssessmentsServiceModel>>("assigned", new AssignedAssessmentsRequestServiceModel
        {
            UserId = userId,
            Count = count,
            ReferralId = referralId,
            CancelledAssessments = [.. cancelledAssessments]
        }, HttpMethod.Post);

    /// <summary>
    /// Changes the referral's assessment to the type at once, and tells the server who changed it
    /// and why, unless the client is only saved on the device or the device is offline.
    /// </summary>
    public async Task ConvertAssessmentType(IATReferralModel referral, AssessmentTypeModel assessmentType, string changedByAssessorId, string changedByAssessorPositionId, string changedByAssessorFirstName, string changedByAssessorLastName, string supervisingAssessorId, string supervisingAssessorFirstName, string supervisingAssessorLastName, string reason, string comments, DateTimeOffset? changedOn = null)
    {
        referral.AssessmentType = assessmentType.ToDescriptionString();
        referral.Assessment.AssessmentType = assessmentType;
        if (referral.Assessment.Assessment is not null)
        {
            referral.Assessment.Assessment.AssessmentType = referral.AssessmentType;
        }

        if (!referral.Client.IsSavedClient && _connectivityState.IsOnline)
        {
            await SendAsync<AssessmentUploadResultServiceModel>($"{Uri.EscapeDataString(referral.Id)}/convert", new AssessmentTypeConversionServiceModel
            {
                AssessmentType = referral.AssessmentType,
                ChangedByAssessorId = changedByAssessorId,
                ChangedByAssessorPositionId = changedByAssessorPositionId,
                ChangedByAssessorFirstName = changedByAssessorFirstName,
                ChangedByAssessorLastName = changedByAssessorLastName,
                SupervisingAssessorId = supervisingAssessorId,
                SupervisingAssessorFirstName = supervisingAssessorFirstName,
                SupervisingAssessorLastName = supervisingAssessorLastName,
                Reason = reason,
                Comments = comments,
                ChangedOn = changedOn ?? DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime
            }, HttpMethod.Post);
        }
    }

    private static void TakeStatus(IATReferralModel referral, AssessmentUploadResultServiceModel result, bool updateStatus)
    {
        if (updateStatus && EpisodeAssessmentStatusTypeModelMapper.FromDescriptionString(result.Status) is { } status)
        {
            referral.Assessment.Status = status;
        }
    }

    private Task<T> SendAsync<T>(string path, object request = null, HttpMethod method = null) where T : class =>
        _restWebService.GetDataAuthenticatedAsync<T>(ReferralsSerializerContext.Default, new Uri($"{_environmentHelper.IATAssessmentsUrl}/{path}"), request, method ?? HttpMethod.Get);
}
