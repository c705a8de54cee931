using Toolbox.Mobile.Assessments.Model;

namespace Toolbox.Mobile.Services.Models.Questions
{
    /// <summary>
    /// The questionnaires of one UI version as the server gives them, by loader mode
    /// (Normal, EndOfLifePathway, ExceptionCircumstancesPathway).
    /// </summary>
    public class QuestionnaireServiceModel
    {
        public Dictionary<string, AssessmentLovsModel> Configurations { get; set; } = [];
    }
}
