/*
 * A multi-line text question built on BaseQuestionViewModel. Its constructor takes a pub-sub
 * service as well as the usual arguments.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A text question of several lines.
/// </summary>
public class TextMultilineVM : BaseQuestionViewModel
{
    /// <summary>
    /// Hands the analytics service, factory and question to BaseQuestionViewModel.
    /// </summary>
    public TextMultilineVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question, IPubSubService pubSubService)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
