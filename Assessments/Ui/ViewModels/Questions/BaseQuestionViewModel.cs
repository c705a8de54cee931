using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.ViewModels;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;

/// <summary>
/// The view model of a question's control, made by <see cref="QuestionUIFactory"/>: it shows the
/// question's answer and validation, and is redrawn when they change.
/// </summary>
public abstract class BaseQuestionViewModel : ObservableViewModel
{
    protected BaseQuestionViewModel(IAnalyticsService analyticsService, QuestionUIFactory questionUIFactory, QuestionModel question)
    {
        Question = question;
    }

    public QuestionModel Question { get; }

    public int QuestionId => Question.QuestionId;

    public int? ParentQuestionId => Question.ParentQuestionId;

    /// <summary>
    /// The answer as shown: the text of the chosen option, else the value.
    /// </summary>
    public string? DisplayText => Question.Answer?.AnswerValue is { } value
        ? Question.QuestionValues.FirstOrDefault(v => v.ReturnValue == value)?.QuestionText ?? value
        : null;

    public string? ValidationMessage => Question.ValidationOutput;

    /// <summary>
    /// Set when the screen is done with the view model; until then <see cref="Dispose"/> leaves it
    /// working.
    /// </summary>
    public bool ShouldDispose { get; set; }

    /// <summary>
    /// Raised after a redraw, with whether the value was redrawn.
    /// </summary>
    public event EventHandler<bool>? OnRerendered;

    /// <summary>
    /// Redraws the value and the validation as asked, and raises <see cref="OnRerendered"/> when
    /// <paramref name="raiseRerendered"/>.
    /// </summary>
    public Task RerenderAsync(bool updateValue = true, bool updateValidation = true, bool raiseRerendered = true)
    {
        if (updateValue)
        {
            OnPropertyChanged(nameof(DisplayText));
        }

        if (updateValidation)
        {
            OnPropertyChanged(nameof(ValidationMessage));
        }

        if (raiseRerendered)
        {
            OnRerendered?.Invoke(this, updateValue);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Detaches whoever listens for redraws.
    /// </summary>
    public void RemoveHandlers()
    {
        OnRerendered = null;
    }

    public override void Dispose()
    {
        if (!ShouldDispose)
        {
            return;
        }

        RemoveHandlers();
        base.Dispose();
    }
}
