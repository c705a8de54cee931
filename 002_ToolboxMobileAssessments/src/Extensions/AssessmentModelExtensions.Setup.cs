using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Repositories;

namespace Toolbox.Mobile.Assessments.Extensions;

public static partial class AssessmentModelExtensions
{
    /// <summary>
    /// Sets up the questions for the pathway (see the other form) and links the saved answers to
    /// them, creating the missing ones. Unless <paramref name="storeInCache"/>, the questionnaires
    /// are not kept in memory after it.
    /// </summary>
    public static Task SetupQuestions(this AssessmentModel assessment, bool isEndOfLifePathway, bool isExceptionalCircumstancesPathway, string outletId, QuestionRepository questionRepository, UserRepository userRepository, LovsManager lovsManager, bool storeInCache = false)
    {
        assessment.SetupQuestions(questionRepository, isEndOfLifePathway, isExceptionalCircumstancesPathway);
        if (!storeInCache)
        {
            questionRepository.ClearCache();
        }

        assessment.MapAnswersToQuestions();
        return Task.CompletedTask;
    }
}
