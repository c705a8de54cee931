using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A yes/no question that asks for an additional tool.
/// </summary>
public class AdditionalToolVM : BoolVM
{
    public AdditionalToolVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
