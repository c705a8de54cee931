using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;
using Toolbox.Mobile.Business.Definitions.Extensions;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.ViewModels;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels;

/// <summary>
/// One section of the assessment screen: its state, its validation messages and the view models of
/// its questions, which are made when the section is rendered and dropped when it is left.
/// </summary>
public class AssessmentSectionVM : ObservableViewModel
{
    private readonly AssessmentModel _assessment;
    private readonly QuestionUIFactory _questionUIFactory;
    private readonly LovsManager _lovManager;

    private bool _isSelected;
    private bool _isSectionHelpExpanded;

    public AssessmentSectionVM(AssessmentModel assessment, SectionModel section, QuestionUIFactory questionUIFactory, IAnalyticsService analyticsService, LovsManager lovManager)
    {
        _assessment = assessment;
        _questionUIFactory = questionUIFactory;
        _lovManager = lovManager;
        Section = section;
    }

    public SectionModel Section { get; }

    public string Name => Section.SectionName;

    public bool IsVisible => Section.IsVisible;

    public bool IsEnabled => !_assessment.Readonly && !Section.IsReadOnly;

    /// <summary>
    /// All its questions are valid and no failed validation marks it FATAL.
    /// </summary>
    public bool IsValid => Section.Severity != "FATAL" && Section.GetAllQuestions().All(q => q.IsValid);

    public string? ValidationMessage => Section.ValidationMessage;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsSectionHelpExpanded
    {
        get => _isSectionHelpExpanded;
        set => SetProperty(ref _isSectionHelpExpanded, value);
    }

    /// <summary>
    /// A view model for each question and each question nested in it, in order; the rows of a
    /// repeating question belong to the repeating question.
    /// </summary>
    public List<BaseQuestionViewModel> Questions { get; } = [];

    public IEnumerable<BaseQuestionViewModel> AllQuestions => Questions;

    public IEnumerable<BaseQuestionViewModel> AllVisibleQuestions => Questions.Where(q => q.Question.IsVisible);

    /// <summary>
    /// The visible questions that are rows of the screen's list; nested ones show in their row.
    /// </summary>
    public IEnumerable<BaseQuestionViewModel> AllVisibleQuestionsForDisplay => AllVisibleQuestions.Where(q => q.ParentQuestionId == null);

    public IEnumerable<ValidationMessageVM> ValidationMessageGrouped { get; private set; } = [];

    /// <summary>
    /// Makes the question view models when the section has none, then redraws them from their
    /// questions: the values, except that of the changed answer, which its control shows already;
    /// the validation when <paramref name="updateValidation"/>; and tells the list when
    /// <paramref name="notifyQuestions"/>.
    /// </summary>
    public async Task RerenderAsync(bool notifyQuestions = false, int? changedQuestionId = null, string? changedRepeatId = null, bool updateValidation = true, Action? onCompleted = null)
    {
        if (Questions.Count == 0)
        {
            if (_questionUIFactory.AssessmentHealthConditions == null && Section.GetAllQuestions(true).Any(q => q.HasAttribute("HealthConditionType")))
            {
                _questionUIFactory.AssessmentHealthConditions = await _assessment.VersionedHealthConditions(_lovManager);
            }

            Questions.AddRange(Section.Questions.SelectMany(WithNested).Select(_questionUIFactory.Create));
        }

        foreach (var question in Questions)
        {
            var isChangedAnswer = question.QuestionId == changedQuestionId && question.Question.Answer?.RepeatId == changedRepeatId;
            await question.RerenderAsync(!isChangedAnswer, updateValidation, notifyQuestions);
        }

        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        onCompleted?.Invoke();
    }

    /// <summary>
    /// Groups the messages of the visible rows, each message once, at the first row that gives it.
    /// </summary>
    public void UpdateValidationMessageGrouped()
    {
        ValidationMessageGrouped = AllVisibleQuestionsForDisplay
                                   .Select((question, position) => (question.ValidationMessage, position))
                                   .Where(row => !string.IsNullOrEmpty(row.ValidationMessage))
                                   .GroupBy(row => row.ValidationMessage)
                                   .Select(group => new ValidationMessageVM(group.Key, group.First().position))
                                   .ToList();
    }

    /// <summary>
    /// Empties the answers of the section's questions and redraws them; the assessment is marked
    /// changed, so that the validation after it saves it.
    /// </summary>
    public Task ClearAsync()
    {
        foreach (var answer in Section.GetAllQuestions().Select(q => q.Answer).Where(a => a != null))
        {
            answer.ClearAnswer();
        }

        _assessment.IsDirty = true;
        return RerenderAsync();
    }

    private static IEnumerable<QuestionModel> WithNested(QuestionModel question)
    {
        return question is RepeatingQuestionModel
            ? [question]
            : question.SubQuestions.SelectMany(WithNested).Prepend(question);
    }
}
