/*
 * A label asking for a clinical declaration, derived from LabelVM with no added members, so it
 * behaves as LabelVM does.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A label asking for a clinical declaration.
/// </summary>
public class LabelClinicalVM : LabelVM
{
    /// <summary>
    /// The arguments go unchanged to LabelVM's constructor.
    /// </summary>
    public LabelClinicalVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
