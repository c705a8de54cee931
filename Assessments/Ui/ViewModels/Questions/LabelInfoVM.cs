/*
 * Adds no state or behaviour to LabelVM; only its distinct type sets an information callout apart
 * from the other labels.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A label shown as an information callout.
/// </summary>
public class LabelInfoVM : LabelVM
{
    /// <summary>
    /// Passes all three arguments unchanged to LabelVM, which hands them on to
    /// BaseQuestionViewModel.
    /// </summary>
    public LabelInfoVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
