/*
 * A text label with no state or behaviour of its own, built straight on BaseQuestionViewModel; the
 * callout and question labels derive from it.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A text shown to the assessor.
/// </summary>
public class LabelVM : BaseQuestionViewModel
{
    /// <summary>
    /// Forwards the analytics service, factory and question unchanged to BaseQuestionViewModel.
    /// </summary>
    public LabelVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
