using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Definitions.Extensions;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Repositories;

namespace Toolbox.Mobile.Assessments.Extensions;

public static partial class AssessmentModelExtensions
{
    /// <summary>
    /// Sets up the questions for the pathway (see the other form), fills the dynamic lists and
    /// links the saved answers to them, creating the missing ones. Unless
    /// <paramref name="storeInCache"/>, the questionnaires are not kept in memory after it.
    /// </summary>
    public static async Task SetupQuestions(this AssessmentModel assessment, bool isEndOfLifePathway, bool isExceptionalCircumstancesPathway, string outletId, QuestionRepository questionRepository, UserRepository userRepository, LovsManager lovsManager, bool storeInCache = false)
    {
        assessment.SetupQuestions(questionRepository, isEndOfLifePathway, isExceptionalCircumstancesPathway);
        if (!storeInCache)
        {
            questionRepository.ClearCache();
        }

        await assessment.SetDynamicLOVs(outletId, userRepository, lovsManager);
        assessment.MapAnswersToQuestions();
    }

    /// <summary>
    /// Gives each list question carrying the attribute "DynamicLov" the codes of the list of
    /// values its value names ("RelationshipTypes" or "AttachmentTypes") as its values.
    /// </summary>
    public static async Task SetDynamicLOVs(this AssessmentModel assessment, string outletId, UserRepository userRepository, LovsManager lovsManager)
    {
        var questions = assessment.GetAllQuestions().Where(q => q.HasAttribute("DynamicLov")).ToList();
        if (questions.Count == 0)
        {
            return;
        }

        var lovs = await lovsManager.GetAsync();
        foreach (var question in questions)
        {
            var codes = question.GetAttribute("DynamicLov").Value switch
            {
                "RelationshipTypes" => lovs?.RelationshipTypes?.Select(t => t.Code),
                "AttachmentTypes" => lovs?.AttachmentTypes?.Select(t => t.Code),
                _ => null
            };
            question.QuestionValues = codes?.Select(code => new QuestionValueModel { OptionValue = code, QuestionText = code }).ToList() ?? question.QuestionValues;
        }
    }
}
