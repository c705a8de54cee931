/*
 * A section's main heading, built straight on BaseQuestionViewModel with nothing added; only the
 * type tells it apart from other question view models.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// The main heading of a section.
/// </summary>
public class MainHeaderVM : BaseQuestionViewModel
{
    /// <summary>
    /// Forwards the analytics service, factory and question unchanged to BaseQuestionViewModel.
    /// </summary>
    public MainHeaderVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
