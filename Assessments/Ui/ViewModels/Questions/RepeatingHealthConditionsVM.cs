/*
 * Records the client's health conditions as a RepeatingVM with nothing added, so it takes the same
 * repeating question model and services as any other repeating question.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// The repeating question that records the client's health conditions.
/// </summary>
public class RepeatingHealthConditionsVM : RepeatingVM
{
    /// <summary>
    /// Forwards every argument, the navigation and pub-sub services included, to RepeatingVM
    /// unchanged and in the same order.
    /// </summary>
    public RepeatingHealthConditionsVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, RepeatingQuestionModel question, INavigationService navigationService, IPubSubService pubSubService)
        : base(analyticsService, questionUIFactory, question, navigationService, pubSubService)
    {
    }
}
