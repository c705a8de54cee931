/*
 * A check-box group's control, and the base of ImageGroupVM; its answer text and validation come
 * unchanged from BaseQuestionViewModel.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A group of check boxes.
/// </summary>
public class CheckGroupVM : BaseQuestionViewModel
{
    /// <summary>
    /// The question given here becomes Question, which DisplayText reads.
    /// </summary>
    public CheckGroupVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
