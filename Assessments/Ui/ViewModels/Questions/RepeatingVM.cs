/*
 * A question answered in sets of rows. Unlike most question view models here, it takes a
 * RepeatingQuestionModel rather than a plain QuestionModel.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A question answered in sets of rows.
/// </summary>
public class RepeatingVM : BaseQuestionViewModel
{
    /// <summary>
    /// Passes the analytics service, factory and repeating question on to BaseQuestionViewModel.
    /// </summary>
    public RepeatingVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, RepeatingQuestionModel question, INavigationService navigationService, IPubSubService pubSubService)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
