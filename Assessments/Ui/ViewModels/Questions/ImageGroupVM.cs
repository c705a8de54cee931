/*
 * An image-choice group built on CheckGroupVM with no added members; DisplayText shows the chosen
 * option's QuestionText when its ReturnValue matches.
 */
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// A group of choices shown as images.
/// </summary>
public class ImageGroupVM : CheckGroupVM
{
    /// <summary>
    /// The arguments pass through CheckGroupVM to the base.
    /// </summary>
    public ImageGroupVM(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
        : base(analyticsService, questionUIFactory, question)
    {
    }
}
