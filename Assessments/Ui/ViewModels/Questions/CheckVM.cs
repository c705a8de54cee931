/*
 * A single check box, made as a BoolVM with no added members, so it behaves as the yes/no control
 * does.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A check box.
/// </summary>
public class CheckVM : BoolVM
{
    /// <summary>
    /// All three arguments go unchanged through BoolVM to the base.
    /// </summary>
    public CheckVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
