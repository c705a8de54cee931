using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// Keeps each assessment's answers on the device as they change, one record per assessment.
/// </summary>
public class AssessmentRepository
{
    private readonly RecordFolder<List<AnswerModel>> _answers;

    public AssessmentRepository(IPersistenceService persistenceService)
    {
        _answers = new(persistenceService, AssessmentsSerializerContext.Default, "assessments");
    }

    public Task SaveAsync(AssessmentModel assessment) => _answers.SaveAsync(assessment.Id, [.. assessment.Answers]);
}

