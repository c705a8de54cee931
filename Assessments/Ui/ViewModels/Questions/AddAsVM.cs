using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A yes/no question that adds the answer as something else.
/// </summary>
public class AddAsVM : BoolVM
{
    public AddAsVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
