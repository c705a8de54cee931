using Toolbox.Mobile.Core.Log.Loggers;
using System.Globalization;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Core.Extensions;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The questionnaires kept on the device, one per questionnaire type, version, UI version and
/// loader mode. Those read are kept in memory until <see cref="ClearCache"/>.
/// </summary>
public class QuestionRepository
{
    private readonly RecordFolder<AssessmentLovsModel> _questionnaires;
    private readonly Dictionary<string, AssessmentLovsModel> _cache = [];

    public QuestionRepository(IPersistenceService persistenceService)
    {
        _questionnaires = new(persistenceService, AssessmentsSerializerContext.Default, "questionnaires");
    }

    /// <summary>
    /// A copy of the questionnaire for an assessment of that type, so that each assessment links
    /// its answers to questions of its own; null when none is kept.
    /// </summary>
    public AssessmentLovsModel GetAssessmentVersionConfig(double assessmentVersionId, double uiVersionNumber, string assessmentType, QuestionLoaderMode questionLoaderMode)
    {
        var key = Key(AssessmentTypeModelMapper.ToQuestionnaireType(assessmentType), assessmentVersionId, uiVersionNumber, questionLoaderMode);
        AssessmentLovsModel? questionnaire;
        lock (_cache)
        {
            _cache.TryGetValue(key, out questionnaire);
        }

        if (questionnaire == null)
        {
            // Read on a pool thread, so that waiting here never blocks the thread the read goes on.
            questionnaire = Task.Run(() => _questionnaires.GetAsync(key)).GetAwaiter().GetResult();
            if (questionnaire == null)
            {
                Logger.Error($"No questionnaire kept for {key}");
                return null;
            }
            lock (_cache)
            {
                _cache[key] = questionnaire;
            }
        }

        return questionnaire.DeepCopy(AssessmentsSerializerContext.PreserveReferences);
    }

    public async Task SaveAsync(string questionnaireType, double assessmentVersionId, double uiVersionNumber, QuestionLoaderMode questionLoaderMode, AssessmentLovsModel questionnaire)
    {
        var key = Key(questionnaireType, assessmentVersionId, uiVersionNumber, questionLoaderMode);
        await _questionnaires.SaveAsync(key, questionnaire);
        lock (_cache)
        {
            _cache.Remove(key);
        }
    }

    /// <summary>
    /// Drops the questionnaires kept in memory; the next read takes them from the device.
    /// </summary>
    public void ClearCache()
    {
        lock (_cache)
        {
            _cache.Clear();
        }
    }

    private static string Key(string questionnaireType, double assessmentVersionId, double uiVersionNumber, QuestionLoaderMode questionLoaderMode) =>
        string.Format(CultureInfo.InvariantCulture, "{0}_{1:F1}_{2:F1}_{3}", questionnaireType, assessmentVersionId, uiVersionNumber, (int)questionLoaderMode);
}
