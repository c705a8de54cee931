/*
 * A whole-number question's control; DisplayText shows the stored answer string, such as "12",
 * unless an option's ReturnValue equals it.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A whole-number question.
/// </summary>
public class IntegerVM : BaseQuestionViewModel
{
    /// <summary>
    /// The arguments go unchanged to the base, which keeps the question.
    /// </summary>
    public IntegerVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
