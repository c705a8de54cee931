/*
 * A single-line text question whose width is chosen by two settable flags; the flags are its only
 * additions to BaseQuestionViewModel.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A single-line text question, full, half or quarter width.
/// </summary>
public class TextVM : BaseQuestionViewModel
{
    public TextVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }

    /// <summary>
    /// Both width flags start false; with neither set, the field is the full-width case.
    /// </summary>
    public bool IsHalfWidth { get; set; }

    public bool IsQuarterWidth { get; set; }
}
