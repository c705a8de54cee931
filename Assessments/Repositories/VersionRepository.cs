using System.Globalization;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Business.Definitions.Models;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The assessment versions the server gives, kept on the device with their questionnaires.
/// </summary>
public class VersionRepository
{
    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly QuestionRepository _questionRepository;
    private readonly RecordFolder<AssessmentUIVersionModel> _versions;

    public VersionRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, QuestionRepository questionRepository, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _questionRepository = questionRepository;
        _versions = new(persistenceService, AssessmentsSerializerContext.Default, "versions");
    }

    /// <summary>
    /// Downloads the versions and keeps them, with the questionnaires of each version not kept
    /// yet. Throws when a download fails.
    /// </summary>
    public async Task DownloadConfigurationsAsync()
    {
        var versions = await _restWebService.GetDataAuthenticatedAsync<List<AssessmentUIVersionModel>>(AssessmentsSerializerContext.Default, new Uri(_environmentHelper.AssessmentVersionsUrl), null, HttpMethod.Get)
                       ?? throw new Exception("Could not download the assessment versions");

        foreach (var version in versions)
        {
            var key = string.Format(CultureInfo.InvariantCulture, "{0}_{1:F1}_{2:F1}", version.Type, version.AssessmentVersionId, version.UIVersionNumber);
            if (await _versions.GetAsync(key) == null)
            {
                var questionnaire = await _restWebService.GetDataAuthenticatedAsync<QuestionnaireServiceModel>(AssessmentsSerializerContext.Default, new Uri(_environmentHelper.QuestionnaireUrl(version.Type, version.AssessmentVersionId, version.UIVersionNumber)), null, HttpMethod.Get)
                                    ?? throw new Exception($"Could not download the questionnaire {key}");
                foreach (var (mode, configuration) in questionnaire.Configurations)
                {
                    await _questionRepository.SaveAsync(version.Type, version.AssessmentVersionId, version.UIVersionNumber, Enum.Parse<QuestionLoaderMode>(mode), configuration);
                }
            }
            await _versions.SaveAsync(key, version);
        }
    }

    /// <summary>
    /// The health-condition list versions of the versions still in force or yet to come.
    /// </summary>
    public async Task<List<string>> GetActiveLovVersions()
    {
        var now = DateTimeOffset.Now;
        return (await _versions.GetAllAsync()).Where(v => v.Version.EffectiveTo == null || v.Version.EffectiveTo > now)
                                              .Select(v => v.Version.HealthConditionVersion)
                                              .Distinct()
                                              .ToList();
    }

    /// <summary>
    /// The current UI version, of the latest version in force at that time, of the questionnaire
    /// for that assessment type; null when there is none.
    /// </summary>
    public async Task<AssessmentUIVersionModel?> GetUIVersionAsync(string assessmentType, DateTimeOffset date)
    {
        var type = AssessmentTypeModelMapper.ToQuestionnaireType(assessmentType);
        return (await _versions.GetAllAsync()).Where(v => v.Type == type && v.IsCurrent && v.Version.EffectiveFrom <= date && (v.Version.EffectiveTo == null || date < v.Version.EffectiveTo))
                                              .MaxBy(v => v.AssessmentVersionId);
    }

    /// <summary>
    /// The UI version for the referral's assessment type in force at its version date; null when
    /// there is none.
    /// </summary>
    public Task<AssessmentUIVersionModel?> GetUIVersionAsync(IATReferralModel referral) => GetUIVersionAsync(referral.AssessmentType, referral.VersionDateValue);
}
