using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A label with a copyright notice.
/// </summary>
public class CopyrightVM : LabelVM
{
    /// <summary>
    /// The arguments pass unchanged to LabelVM's constructor.
    /// </summary>
    public CopyrightVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
