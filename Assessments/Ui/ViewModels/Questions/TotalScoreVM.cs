/*
 * Builds on IntegerVM with no members of its own; only the distinct type marks a whole number that
 * totals scores.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A whole number that totals scores.
/// </summary>
public class TotalScoreVM : IntegerVM
{
    /// <summary>
    /// Passes all three arguments unchanged to IntegerVM.
    /// </summary>
    public TotalScoreVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
