/*
 * Converts IAT referrals between three shapes: the server's service models, the business models
 * and the data models stored on the device. Mapperly writes the bodies of the partial methods from
 * their names and attributes. It copies like-named members and uses the private methods here
 * wherever it meets their type pairs, such as answer lists to AssessmentModel or description
 * strings to enums. With RequiredMappingStrategy.None it reports no unmapped members, so a
 * property renamed on one side quietly stops being copied.
 */
using Riok.Mapperly.Abstractions;
using Riok.Mapperly.Abstractions.ReferenceHandling;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Business.Mappers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments;
using Toolbox.Mobile.Services.Models.Assessments;
using Toolbox.Mobile.Services.Models.Clients;

namespace Toolbox.Mobile.Assessments.Mappers;

/// <summary>
/// Between the IAT referrals kept on the device, as the server gives and takes them, and the
/// business models. States, statuses and types go by their descriptions.
/// </summary>
[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.None)]
public static partial class IATReferralMapper
{
    /// <summary>
    /// Copies like-named members from device data to the business model; where member types differ,
    /// the private converters below are used.
    /// </summary>
    public static partial IATReferralModel ToIATReferralModel(this IATReferralDataModel referral);

    public static partial IATReferralDataModel ToIATReferralDataModel(this IATReferralModel referral);

    /// <summary>
    /// Assessment is not filled from the server referral, and State is not copied but worked out by
    /// StateFromServer. The three first-intervention fields fill the nested FirstIntervention.
    /// </summary>
    [MapProperty(nameof(AssessmentReferralServiceModel.ID), nameof(IATReferralModel.Id))]
    [MapProperty(nameof(AssessmentReferralServiceModel.EpisodeID), nameof(IATReferralModel.EpisodeId))]
    [MapProperty(nameof(AssessmentReferralServiceModel.KpiDueDate), nameof(IATReferralModel.DueDate))]
    [MapProperty(nameof(AssessmentReferralServiceModel.DateOfFirstIntervention), "FirstIntervention.Date")]
    [MapProperty(nameof(AssessmentReferralServiceModel.FirstInterventionOutcome), "FirstIntervention.Outcome")]
    [MapProperty(nameof(AssessmentReferralServiceModel.FirstInterventionTiming), "FirstIntervention.Timing")]
    [MapperIgnoreTarget(nameof(IATReferralModel.Assessment))]
    [MapPropertyFromSource(nameof(IATReferralModel.State), Use = nameof(StateFromServer))]
    public static partial IATReferralModel ToIATReferralModel(this AssessmentReferralServiceModel referral);

    /// <summary>
    /// A support plan review taken from the server waits for its commencement, any other referral
    /// for its check-out.
    /// </summary>
    private static ReferralStateModel StateFromServer(AssessmentReferralServiceModel referral) =>
        referral.AssessmentType == AssessmentTypeModel.SupportPlanReview.ToDescriptionString() ? ReferralStateModel.SPRPendingCommencement : ReferralStateModel.AcceptedPendingCheckout;

    /// <summary>
    /// The local Id is sent twice, as ID and as AssessmentReferralId. AssessmentId and KpiMilestone
    /// are flattened from the nested assessment and KPI.
    /// </summary>
    [MapProperty(nameof(IATReferralModel.Id), nameof(AssessmentReferralServiceModel.ID))]
    [MapProperty(nameof(IATReferralModel.Id), nameof(AssessmentReferralServiceModel.AssessmentReferralId))]
    [MapProperty(nameof(IATReferralModel.EpisodeId), nameof(AssessmentReferralServiceModel.EpisodeID))]
    [MapProperty(nameof(IATReferralModel.DueDate), nameof(AssessmentReferralServiceModel.KpiDueDate))]
    [MapProperty("Assessment.ServerAssessmentId", nameof(AssessmentReferralServiceModel.AssessmentId))]
    [MapProperty("FirstIntervention.Date", nameof(AssessmentReferralServiceModel.DateOfFirstIntervention))]
    [MapProperty("FirstIntervention.Outcome", nameof(AssessmentReferralServiceModel.FirstInterventionOutcome))]
    [MapProperty("FirstIntervention.Timing", nameof(AssessmentReferralServiceModel.FirstInterventionTiming))]
    [MapProperty("Kpi.Milestone", nameof(AssessmentReferralServiceModel.KpiMilestone))]
    public static partial AssessmentReferralServiceModel ToAssessmentReferralServiceModel(this IATReferralModel referral);

    /// <summary>
    /// The server's assessment id becomes the server assessment id; the episode id is the caller's.
    /// </summary>
    [MapProperty(nameof(AssessmentServiceModel.ID), nameof(EpisodeAssessmentModel.ServerAssessmentId))]
    [MapProperty(nameof(AssessmentServiceModel.Type), nameof(EpisodeAssessmentModel.AssessmentType))]
    [MapProperty(nameof(AssessmentServiceModel.Answers), nameof(EpisodeAssessmentModel.Assessment))]
    [MapProperty(nameof(AssessmentServiceModel.UIVersionNumber), nameof(EpisodeAssessmentModel.AssessmentUIVersionId))]
    public static partial EpisodeAssessmentModel ToEpisodeAssessmentModel(this AssessmentServiceModel assessment);

    /// <summary>
    /// The assessment as uploaded, with its answers.
    /// </summary>
    [MapProperty(nameof(EpisodeAssessmentModel.ServerAssessmentId), nameof(AssessmentServiceModel.ID))]
    [MapProperty(nameof(EpisodeAssessmentModel.AssessmentType), nameof(AssessmentServiceModel.Type))]
    [MapProperty("Assessment.Answers", nameof(AssessmentServiceModel.Answers))]
    [MapProperty(nameof(EpisodeAssessmentModel.AssessmentUIVersionId), nameof(AssessmentServiceModel.UIVersionNumber))]
    public static partial AssessmentServiceModel ToAssessmentServiceModel(this EpisodeAssessmentModel assessment);

    /// <summary>
    /// Copies like-named members only; no attribute renames any.
    /// </summary>
    public static partial CreateReferralResultModel ToCreateReferralResultModel(this CreateReferralResultServiceModel result);

    /// <summary>
    /// Used for the Assessment member when storing a referral: only the answer list of the nested
    /// AssessmentModel is stored.
    /// </summary>
    [MapProperty("Assessment.Answers", nameof(EpisodeAssessmentDataModel.Answers))]
    private static partial EpisodeAssessmentDataModel ToDataModel(EpisodeAssessmentModel assessment);

    /// <summary>
    /// The reverse: the stored answers are wrapped by ToAssessment into a new AssessmentModel.
    /// </summary>
    [MapProperty(nameof(EpisodeAssessmentDataModel.Answers), nameof(EpisodeAssessmentModel.Assessment))]
    private static partial EpisodeAssessmentModel ToModel(EpisodeAssessmentDataModel assessment);

    /// <summary>
    /// An assessment holding the answers; set up with its referral (see PostInstanceSetup).
    /// </summary>
    private static AssessmentModel ToAssessment(List<AnswerModel> answers)
    {
        var assessment = new AssessmentModel();
        // Null answers give an empty assessment rather than a null one.
        assessment.Answers.AddRange(answers ?? []);
        return assessment;
    }

    /// <summary>
    /// A string matching no description, for example an unknown type from the server, becomes the
    /// enum's default (zero) value rather than failing.
    /// </summary>
    private static AssessmentTypeModel ToAssessmentType(string type) => AssessmentTypeModelMapper.FromDescriptionString(type) ?? default;

    private static EpisodeAssessmentStatusTypeModel ToStatus(string status) => EpisodeAssessmentStatusTypeModelMapper.FromDescriptionString(status) ?? default;

    /// <summary>
    /// PreserveReferenceHandler maps a client object reached twice to one target object, so a
    /// client graph with shared or looping references maps without repeating or endless recursion.
    /// </summary>
    private static ClientDataModel ToClientDataModel(ClientModel client) => client?.ToClientDataModel(new PreserveReferenceHandler());

    /// <summary>
    /// No reference handler is passed here; a null client stays null, as in the other converters.
    /// </summary>
    private static ClientModel ToClientModel(ClientDataModel client) => client?.ToClientModel(null);

    private static ClientModel ToClientModel(AgedCareClientServiceModel client) => client?.ToClientModel();

    private static AgedCareClientServiceModel ToClientServiceModel(ClientModel client) => client?.ToAgedCareClientServiceModel();
}
