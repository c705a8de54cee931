/*
 * A yes/no question confirming a review; it is a BoolVM with no added members, so its text and
 * validation come from the base.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A yes/no question confirming a review.
/// </summary>
public class HaveReviewedVM : BoolVM
{
    /// <summary>
    /// The arguments go unchanged to BoolVM.
    /// </summary>
    public HaveReviewedVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
