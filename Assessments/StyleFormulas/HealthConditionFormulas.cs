using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Assessments.StyleFormulas;

public static class HealthConditionFormulas
{
    /// <summary>
    /// How a health condition is written as an answer: "code:category:description", such as
    /// "0000:No health conditions present:No health conditions present".
    /// </summary>
    public static string HealthConditionAnswer(this LovServiceModel healthCondition) =>
        $"{healthCondition.Code}:{healthCondition.Category}:{healthCondition.Description}";
}
