using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Mappers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

public partial class IATReferralModel
{
    /// <summary>
    /// After mapping: the assessment gets the referral's ids and type, the questionnaire version
    /// in force for the referral (IsVersionValid tells whether one is kept) and its validation.
    /// </summary>
    public async Task PostInstanceSetup(AssessmentRepository assessmentRepository,
                                        VersionRepository versionRepository,
                                        SupportPlanRepository supportPlanRepository,
                                        SupportPlanSummaryRepository supportPlanSummaryRepository,
                                        SupportPlanReviewRepository supportPlanReviewRepository,
                                        UserRepository userRepository,
                                        IPubSubService pubSubService,
                                        IAssessmentValidatorFactory assessmentValidatorFactory,
                                        LovsManager lovsManager)
    {
        Assessment ??= new EpisodeAssessmentModel();
        Assessment.Assessment ??= new AssessmentModel();

        var assessment = Assessment.Assessment;
        assessment.Id = Assessment.Id;
        assessment.AssessmentType = AssessmentType;
        assessment.UIVersion ??= await versionRepository.GetUIVersionAsync(this);
        IsVersionValid = assessment.UIVersion is not null;

        assessment.PostInstanceSetup(assessmentRepository, pubSubService, assessmentValidatorFactory);
    }

    /// <summary>
    /// Answers the questions the referral itself answers: the question titled "Referral.ID" takes
    /// its id; unless <paramref name="overwrite"/>, only when empty.
    /// </summary>
    public void SetAssessmentDefaultAnswers(AssessmentModel assessment, AuthenticationManager authenticationManager, bool overwrite, AssessmentModel? source, LovsModel lovs)
    {
        foreach (var answer in assessment.Answers.Where(a => a.Question?.QuestionTitle == "Referral.ID"))
        {
            answer.PrePopulate(new Questions.AnswerModel { AnswerValue = Id }, overwrite);
        }
    }

    /// <summary>
    /// Copies into each question that prepopulates from triage ("TRIAGE=" and the server id of a
    /// triage question) that question's answer.
    /// </summary>
    public void PrepopulateAssessmentFromTriage()
    {
        var assessment = Assessment.Assessment;
        var triage = assessment.GetSections().Where(s => s.SectionName == "Triage").SelectMany(s => s.GetAllQuestions()).ToList();

        foreach (var question in assessment.GetAllQuestions().Where(q => q.PrepopulateWith?.StartsWith("TRIAGE=") == true))
        {
            var source = triage.FirstOrDefault(t => t.ServerId == question.PrepopulateWith["TRIAGE=".Length..])?.Answer;
            question.Answer?.PrePopulate(source, true);
        }
    }

    public void SetIssuedDate(DateTimeOffset? issuedDate)
    {
        IssueDate = issuedDate;
    }

    /// <summary>
    /// Without a due date yet, the KPI of the referral's priority sets it from the acceptance.
    /// </summary>
    public void SetAcceptanceDate(DateTimeOffset? acceptanceDate, KpiRepository kpiRepository)
    {
        AcceptanceDate = acceptanceDate;
        DueDate ??= kpiRepository.GetDueDate(Priority, acceptanceDate);
    }

    /// <summary>
    /// Takes the server's values of the referral and of its first assessment; true (and dirty)
    /// when any changed. The assessment's status and answers stay the device's.
    /// </summary>
    public bool UpdateReferral(AssessmentsServiceModel assessment)
    {
        var server = assessment.AssessmentReferral;
        var source = assessment.Assessments?.FirstOrDefault();
        Assessment ??= new EpisodeAssessmentModel();

        var changed = Update(EpisodeId, server.EpisodeID, v => EpisodeId = v)
                      | Update(Priority, ReferralStatusModelMapper.ToPriorityModel(server.Priority), v => Priority = v)
                      | Update(PriorityReason, server.PriorityReason, v => PriorityReason = v)
                      | Update(OutletId, server.OutletId, v => OutletId = v)
                      | Update(OutletName, server.OutletName, v => OutletName = v)
                      | Update(AssessmentSetting, server.AssessmentSetting, v => AssessmentSetting = v)
                      | Update(CanConvertToComprehensiveAssessment, server.CanConvertToComprehensiveAssessment, v => CanConvertToComprehensiveAssessment = v)
                      | Update(DueDate, server.KpiDueDate, v => DueDate = v)
                      | Update(IssueDate, server.IssueDate, v => IssueDate = v)
                      | Update(AcceptanceDate, server.AcceptanceDate, v => AcceptanceDate = v)
                      | (source is not null && (Update(Assessment.ServerAssessmentId, source.ID, v => Assessment.ServerAssessmentId = v)
                                                | Update(Assessment.IsCheckedOut, source.IsCheckedOut, v => Assessment.IsCheckedOut = v)));
        if (changed)
        {
            IsDirty = true;
        }
        return changed;
    }

    /// <summary>
    /// Takes the server's client when it is another version of the client; true (and dirty) then.
    /// </summary>
    public bool UpdateClient(AssessmentsServiceModel assessment)
    {
        var server = assessment.AssessmentReferral.Client;
        if (server is null || (Client is not null && Client.Id == server.ClientId && Client.RowVersion == server.RowVersion))
        {
            return false;
        }

        Client = server.ToClientModel();
        ClientId = Client.Id;
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// A referral is uploaded only by a user who may back up referrals, for a matched client that
    /// the server knows, and while it is not removed.
    /// </summary>
    public bool IsUploadAllowed(UserModel user) =>
        (user?.CanIatReferralBackup ?? false) && !IsUnmatchedClient && !(Client?.IsSavedClient ?? false) && State != ReferralStateModel.Removed;

    private static bool Update<T>(T current, T value, Action<T> set)
    {
        if (EqualityComparer<T>.Default.Equals(current, value))
        {
            return false;
        }
        set(value);
        return true;
    }
}
