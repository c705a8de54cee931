using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A list question shown as a row, or a column, of buttons.
/// </summary>
public class ListButtonsVM : ListVM
{
    public ListButtonsVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question, bool isVertical, bool showScores, string? isVerticalValue)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
