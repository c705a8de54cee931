/*
 * Drives an assessment screen: it wraps an assessment model in section view models, keeps one
 * section selected, and mirrors that section's visible questions and grouped validation messages
 * into observable collections for binding. Prepare must run first. It sets up the model, builds
 * the sections, subscribes to the model's validation events and starts a full validation. Each
 * validation-completed event updates section visibility, failed validations, the current section's
 * questions and then, in queued main-thread work, the other sections, progress and a pub/sub
 * notification. Section changes go through the CurrentSection setter, which disposes the old
 * section's questions and rebuilds the question list.
 */
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Managers;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.PubSub;
using Toolbox.Mobile.Ui;
using Toolbox.Mobile.Ui.Analytics.Commands;
using Toolbox.Mobile.Ui.ViewModels;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels;

public class AssessmentVM : ObservableViewModel
{
    private readonly QuestionUIFactory _questionUIFactory;

    private readonly IAnalyticsService _analyticsService;
    private readonly QuestionRepository _questionRepository;
    private readonly AssessmentRepository _assessmentRepository;
    private readonly IAssessmentValidatorFactory _assessmentValidatorFactory;
    private readonly GCManager _gcManager;
    private readonly IPubSubService _pubSubService;
    private readonly LovsManager _lovManager;
    private readonly UserRepository _userRepository;

    /// <summary>
    /// Callback supplied to Prepare; it is awaited each time the model raises OnValidationStarted,
    /// before the UI reacts to the changed answer.
    /// </summary>
    private Func<AnswerModel, Task>? _onAnswerChanged;
    /// <summary>
    /// Built once in Prepare from the model's summaries. GetSummaryAsync refreshes these records
    /// against current answers instead of recreating them.
    /// </summary>
    private IEnumerable<SummaryRecordVM>? _assessmentSummaryRaw;

    public AssessmentModel Assessment { get; private set; }

    public List<AssessmentSectionVM> AssessmentSections { get; } = new();
    public ObservableRangeCollection<AssessmentSectionVM> AssessmentSectionsVisible { get; } = new();
    public ObservableRangeCollection<ValidationModel> AssessmentValidations { get; } = new();

    private AssessmentSectionVM? _currentSection;

    /// <summary>
    /// Selecting a section deselects the old one and caches its index for
    /// HasPreviousSection/HasNextSection. When there was a previous section, it also disposes every
    /// question of that section and rebuilds the question list on the main thread. On the first
    /// selection (old is null) nothing is rendered here. The caller's later
    /// UpdateVisibleQuestionsAsync fills Questions and clears IsBusy.
    /// </summary>
    public AssessmentSectionVM CurrentSection
    {
        get => _currentSection;
        set
        {
            // Null and same-section assignments are ignored, so a rebinding of the same item does
            // not dispose and rebuild its questions.
            if (_currentSection == value || value == null)
            {
                return;
            }

            if (_currentSection != null)
            {
                _currentSection.IsSelected = false;
            }

            IsBusy = true;
            var old = _currentSection;

            _currentSection = value;
            _currentSection.IsSelected = true;
            _currentSectionIndex = AssessmentSectionsVisible.IndexOf(_currentSection);

            _gcManager.CollectNow();

            if (old != null)
            {
                // ShouldDispose is set before Dispose on each old question, including hidden ones
                // via AllQuestions. Clearing the old section's Questions afterwards leaves it
                // holding no question view models until it is rerendered.
                foreach (var question in old.AllQuestions)
                {
                    question.ShouldDispose = true;
                    question.Dispose();
                }

                old.Questions.Clear();

                InvokeOnMainThread(async () =>
                {
                    OnPropertyChanged(nameof(SectionDescription));

                    await _currentSection.RerenderAsync();
                    // clearSection true replaces the whole Questions collection, because the old
                    // items were just disposed and must not be diffed against the new ones.
                    await UpdateVisibleQuestionsAsync(false, true);
                    RefreshPropertiesOnSectionChange();
                });
            }
        }
    }

    /// <summary>
    /// Raises change notifications for the validity and progress bindings, then diffs the current
    /// section's visible questions into Questions without clearing them.
    /// </summary>
    public async Task Rerender()
    {
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(ShowWarnings));
        OnPropertyChanged(nameof(ShowErrors));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ProgressPercentComplete));
        OnPropertyChanged(nameof(ProgressSectionsValid));
        OnPropertyChanged(nameof(ProgressComplete));
        OnPropertyChanged(nameof(SectionValidationMessage));
        await UpdateVisibleQuestionsAsync();
    }

    /// <summary>
    /// Notifications for every binding that depends on the selected section; called after a section
    /// switch or when UpdateVisibleSectionVMs picked the first section.
    /// </summary>
    private void RefreshPropertiesOnSectionChange()
    {
        OnPropertyChanged(nameof(CurrentSection));
        OnPropertyChanged(nameof(HasPreviousSection));
        OnPropertyChanged(nameof(HasNextSection));
        OnPropertyChanged(nameof(ShowErrors));
        OnPropertyChanged(nameof(ShowWarnings));
        OnPropertyChanged(nameof(SectionValidationMessage));
        OnPropertyChanged(nameof(SectionName));
        OnPropertyChanged(nameof(SectionDescription));
        OnPropertyChanged(nameof(CanClearSection));
    }

    public ObservableRangeCollection<BaseQuestionViewModel> Questions { get; } = new();

    #region Booleans

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// Uses the index cached by the CurrentSection setter. For example, index 2 with 4 visible
    /// sections gives HasPreviousSection true and HasNextSection true (2 &lt; 3).
    /// </summary>
    public bool HasPreviousSection => _currentSectionIndex > 0;

    public bool HasNextSection => _currentSectionIndex < _totalSections - 1;

    public string? SectionValidationMessage => CurrentSection?.ValidationMessage;

    public string? SectionName => CurrentSection?.Section.SectionName;

    public string? SectionDescription => CurrentSection?.Section.SectionDescription;

    public bool IsSectionHelpExpanded
    {
        get => CurrentSection?.IsSectionHelpExpanded ?? false;
        set
        {
            CurrentSection.IsSectionHelpExpanded = value;

            OnPropertyChanged(nameof(IsSectionHelpExpanded), true);
        }
    }

    public bool IsEnabled
    {
        get => Assessment != null && Assessment.Readonly == false;
        set
        {
            // No-op when the requested state already matches the model's Readonly flag. Otherwise
            // the flag is flipped and the question list is refreshed without awaiting; that
            // refresh clears IsBusy when it finishes.
            if (value == !Assessment.Readonly)
            {
                return;
            }

            IsBusy = true;
            Assessment.Readonly = !value;

            _ = UpdateVisibleQuestionsAsync();
        }
    }

    /// <summary>
    /// A non-empty section message containing "WARNING" in any letter case counts as a warning. Any
    /// other non-empty message counts as an error, and a null or empty one shows neither.
    /// </summary>
    public bool ShowWarnings => !string.IsNullOrEmpty(CurrentSection?.ValidationMessage)
                                && CurrentSection.ValidationMessage.ToUpper().Contains("WARNING");

    public bool ShowErrors => !string.IsNullOrEmpty(CurrentSection?.ValidationMessage) &&
                              !CurrentSection.ValidationMessage.ToUpper().Contains("WARNING");


    public bool IsValid => AssessmentSectionsVisible.All(x => x.IsValid);

    public bool CanClearSection => CurrentSection?.IsEnabled ?? false;
    #endregion

    public int ProgressSectionsValid => AssessmentSectionsVisible.Count(x => x.IsValid);

    /// <summary>
    /// Division is done in decimal so integer division does not truncate. For example, 3 valid of 4
    /// sections gives 0.75, and ProgressPercentComplete rounds that to 75. With no sections counted
    /// yet it stays 0.
    /// </summary>
    public double ProgressComplete => _totalSections == 0
        ? 0
        : Convert.ToDouble(ProgressSectionsValid / (decimal)_totalSections);

    public int ProgressPercentComplete => (int)Math.Round(ProgressComplete * 100);

    public bool EnableValidationMessages => ValidationMessages.Any();

    private bool _showValidationMessages = true;

    public ObservableRangeCollection<ValidationMessageVM> ValidationMessages { get; } = new();

    public bool ShowValidationMessages
    {
        get => _showValidationMessages;
        set
        {
            _showValidationMessages = value;
            OnPropertyChanged(nameof(ShowValidationMessages), true);
        }
    }

    public bool IsVersionValid
    {
        get => _isVersionValid;
        set => SetProperty(ref _isVersionValid, value);
    }

    public AnalyticsAsyncCommand ClearSectionCommand { get; }

    public AnalyticsCommand<AssessmentSectionVM> ChangeSectionCommand { get; }
    public AnalyticsCommand PreviousSectionCommand { get; }
    public AnalyticsCommand NextSectionCommand { get; }



    public AssessmentVM(
        IAnalyticsService analyticsService,
        QuestionUIFactory questionUIFactory,
        AssessmentRepository assessmentRepository,
        QuestionRepository questionRepository,
        GCManager gcManager,
        IPubSubService pubSubService,
        IAssessmentValidatorFactory assessmentValidatorFactory,
        LovsManager lovManager,
        UserRepository userRepository
        )
    {
        _pubSubService = pubSubService;
        _questionUIFactory = questionUIFactory;
        _analyticsService = analyticsService;
        _assessmentRepository = assessmentRepository;
        _assessmentValidatorFactory = assessmentValidatorFactory;
        _userRepository = userRepository;
        _gcManager = gcManager;

        // The section commands run synchronously through ExecuteCommand, while clearing a section
        // is awaited through the async command. The analytics wrappers receive the label shown as
        // their first argument.
        ChangeSectionCommand = new AnalyticsCommand<AssessmentSectionVM>("Change section", analyticsService, vm => ExecuteCommand(vm, ChangeSection));
        PreviousSectionCommand = new AnalyticsCommand("Previous section", analyticsService, () => ExecuteCommand(OnPreviousSection));
        NextSectionCommand = new AnalyticsCommand("Next section", analyticsService, () => ExecuteCommand(OnNextSection));
        ClearSectionCommand = new AnalyticsAsyncCommand(
            "Clear section",
            analyticsService,
            ClearSectionAsync);

        _questionRepository = questionRepository;
        _lovManager = lovManager;
    }

    /// <summary>
    /// Returns at once for a null model or the model already shown, so repeated calls do not
    /// rebuild sections or subscribe twice. Setup of questions runs only when the model reports it
    /// is not configured yet. The pathway flags and outlet id are passed only to that setup.
    /// </summary>
    public async Task Prepare(
        AssessmentModel parameter,
        Func<AnswerModel, Task> onAnswerChanged,
        bool isEndOfLifePathway = false,
        bool isExceptionalCircumstancesPathway = false,
        string outletId = "")
    {
        Logger.Debug("Preparing...");

        if (parameter == null || Assessment == parameter)
        {
            return;
        }

        parameter.PostInstanceSetup(_assessmentRepository, _pubSubService, _assessmentValidatorFactory);

        Assessment = parameter;
        _onAnswerChanged = onAnswerChanged;

        IsBusy = true;

        Logger.Debug($"Assessment is configured: {Assessment.IsConfigured}");

        if (!Assessment.IsConfigured)
        {
            Logger.Debug("Assessment not configured. Running setup.");

            await parameter.SetupQuestions(
                isEndOfLifePathway,
                isExceptionalCircumstancesPathway,
                outletId,
                _questionRepository,
                _userRepository,
                _lovManager,
                true);
        }

        Logger.Debug($"Preparing Assessment with {Assessment.GetAllQuestions()?.Count} Questions and {Assessment.Answers?.Count} Answers");

        // One section view model is created per model section, including hidden ones. Which
        // sections are visible is decided later, in UpdateVisibleSectionVMs.
        AssessmentSections.AddRange(Assessment.GetSections().Select(section => new AssessmentSectionVM(Assessment, section, _questionUIFactory, _analyticsService, _lovManager)).ToList());

        CheckVersionValidity();

        _assessmentSummaryRaw = Assessment.GetSummaries().Select(rec => new SummaryRecordVM(rec)).ToList();

        // Each handler is removed before it is added, so a model prepared again in the same view
        // model has each handler attached once.
        Assessment.OnValidationStarted -= OnValidationStartedCallback;
        Assessment.OnValidationStarted += OnValidationStartedCallback;

        Assessment.OnValidationCompleted -= OnValidationCompletedCallback;
        Assessment.OnValidationCompleted += OnValidationCompletedCallback;

        //Flag Assessment as loading until the validation completed event is triggered
        Assessment.IsLoading = true;

        // A null answer asks for a validation pass over the whole assessment. The completion
        // callback clears the IsLoading flag set just above.
        Assessment.Validate(null, _ =>
        {
            Logger.Debug("Preparing Assessment - Validation completed.");
            Assessment.IsLoading = false;
            return Task.CompletedTask;
        }, true);
    }

    /// <summary>
    /// Event handler, so it is async void; it only forwards the changed answer to the callback
    /// given to Prepare.
    /// </summary>
    private async void OnValidationStartedCallback(object? sender, AnswerModel answerChanged)
    {
        Logger.Debug(() => "Validation Started. Answer changed for question " + answerChanged?.Question?.QuestionTitle + " to " + answerChanged?.AnswerValue);

        if (_onAnswerChanged != null)
        {
            await _onAnswerChanged.Invoke(answerChanged);
        }
    }

    private async void OnValidationCompletedCallback(object? sender, AnswerModel answerChanged)
    {
        Logger.Debug(() => $"Validation complete. Updating UI. Answer changed for question {answerChanged?.Question?.QuestionTitle}, IsValid: {answerChanged?.Question?.IsValid}");

        await OnValidationCompletedCallbackInternal(answerChanged, false, () =>
        {
            Logger.Debug(() => $"Validation complete. UI Updated. Answer changed for question {answerChanged?.Question?.QuestionTitle}, IsValid: {answerChanged?.Question?.IsValid}");
        });
    }

    /// <summary>
    /// Exceptions are caught and logged here because the caller is an async void handler, and an
    /// exception escaping it could not be caught by the event's raiser.
    /// </summary>
    private async Task OnValidationCompletedCallbackInternal(AnswerModel? answerChanged = null, bool onlyUpdateQuestions = false, Action? onCompleted = null)
    {
        try
        {
            await InvokeOnMainThreadAsync(async () =>
            {
                await OnValidationCompletedCallbackUpdateQuestions(answerChanged, onlyUpdateQuestions, onCompleted);
            });
        }
        catch (Exception e)
        {
            Logger.Error(e.Message + Environment.NewLine + e.StackTrace);
        }
    }

    /// <summary>
    /// For a full update the order matters. Section visibility is settled first, so CurrentSection
    /// exists before it is rerendered. The current section is rendered before Questions is diffed
    /// from it. Work on the other sections, progress and the complete-button event is queued
    /// afterwards, so the visible section updates first. A null answer rerenders with question id
    /// -1 and clears the question list instead of diffing it.
    /// </summary>
    private async Task OnValidationCompletedCallbackUpdateQuestions(AnswerModel answerChanged, bool onlyUpdateQuestions, Action onCompleted)
    {
        if (onlyUpdateQuestions)
        {
            await UpdateVisibleQuestionsAsync(true);
        }
        else
        {
            var updateSectionProperties = UpdateVisibleSectionVMs(answerChanged);

            AssessmentValidations.ReplaceRangeWithoutResetEvent(Assessment.FailedValidations.ToList(), true);

            var questionId = answerChanged?.QuestionId ?? -1;
            if (CurrentSection != null)
            {
                await CurrentSection.RerenderAsync(true, questionId, answerChanged?.RepeatId, true);
            }

            // A single changed answer only diffs Questions in place. A full pass with a null
            // answer rebuilds the list.
            await UpdateVisibleQuestionsAsync(answerChanged != null, answerChanged == null);
            onCompleted?.Invoke();

            InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var changedQuestionId = answerChanged?.QuestionId;
                    var changedRepeatId = answerChanged?.RepeatId;
                    foreach (var section in AssessmentSectionsVisible)
                    {
                        if (section != CurrentSection)
                        {
                            await section.RerenderAsync(false, changedQuestionId, changedRepeatId, true, null);
                        }
                    }

                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(ProgressComplete));
                    OnPropertyChanged(nameof(ProgressPercentComplete));

                    // The rounded percentage is written back to the model, so it matches what the
                    // progress binding shows.
                    Assessment.ProgressComplete = ProgressPercentComplete;

                    if (updateSectionProperties)
                    {
                        RefreshPropertiesOnSectionChange();
                    }

                    _pubSubService.Raise("UpdateAnaccAssessmentCompleteButton", new PubSubEventArgs(string.Empty, null));
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message + Environment.NewLine + e.StackTrace);
                }
            });
        }
    }

    /// <summary>
    /// Follows ParentQuestionId links up to the top-level question. For example, C with parent B
    /// and B with parent A, where A has no parent, returns A. If any ancestor is missing from the
    /// list, the result is null.
    /// </summary>
    private static BaseQuestionViewModel? GetParent(BaseQuestionViewModel questionVm, List<BaseQuestionViewModel> questionModels)
    {
        if (questionVm.ParentQuestionId == null)
        {
            return questionVm;
        }

        var parent = questionModels?.FirstOrDefault(x => x.QuestionId == questionVm.ParentQuestionId);
        return parent != null ? GetParent(parent, questionModels) : null;
    }

    /// <summary>
    /// Rebuilds the section view models from the model and revalidates, then reselects the section
    /// with the same name. If no visible section has that name, it falls back to the first visible
    /// one; First throws when none is visible.
    /// </summary>
    public void RerenderAssessment(Action onCompleted = null)
    {
        var currentSectionName = CurrentSection?.Name;
        AssessmentSections.Clear();

        AssessmentSections.AddRange(Assessment.GetSections().Select(section => new AssessmentSectionVM(Assessment, section, _questionUIFactory, _analyticsService, _lovManager)).ToList());

        Assessment.Validate(null, async _ =>
        {
            await InvokeOnMainThreadAsync(() =>
            {
                if (AssessmentSectionsVisible.FirstOrDefault(x => x.Name == currentSectionName) != null)
                {
                    CurrentSection = AssessmentSectionsVisible.FirstOrDefault(x => x.Name == currentSectionName);
                }
                else
                {
                    CurrentSection = AssessmentSectionsVisible.First();
                }

                onCompleted?.Invoke();
            });
        }, false);
    }

    /// <summary>
    /// _isRendering makes overlapping calls return at once instead of editing Questions
    /// concurrently. The finally block always clears that flag and IsBusy, but only once the method
    /// has got past the early return.
    /// </summary>
    private async Task UpdateVisibleQuestionsAsync(bool onlyUpdateQuestions = false, bool clearSection = false)
    {
        if (_currentSection == null || _isRendering)
        {
            return;
        }

        _isRendering = true;

        try
        {
            // This snapshot of the section's display list is the target the Questions collection
            // is made to match.
            var newModels = _currentSection.AllVisibleQuestionsForDisplay.ToList();

            if (clearSection)
            {
                // Handlers are detached from every outgoing item so disposed or hidden questions
                // no longer push change reports into Questions.
                foreach (var q in Questions)
                {
                    q.OnRerendered -= OnRerenderQuestion;
                    q.RemoveHandlers();
                }

                await Questions.ReplaceRangeWithoutResetEvent(newModels, 1, false);
            }
            else
            {
                try
                {
                    // Incremental path: questions that are no longer displayed are removed first.
                    // Then the target list is walked, and a question is inserted wherever the item
                    // at that position differs. For example, with [A,C] and target [A,B,C], A
                    // matches, B is inserted at 1 and C then matches at 2. Existing items are not
                    // moved or recreated.
                    foreach (var question in Questions.Except(newModels).ToList())
                    {
                        question.OnRerendered -= OnRerenderQuestion;
                        question.RemoveHandlers();

                        Questions.Remove(question);
                    }

                    int index = 0, total = Questions.Count;

                    foreach (var question in newModels)
                    {
                        if (total <= index || (total > index && Questions.ElementAt(index) != question))
                        {
                            Questions.Insert(index, question);
                            total++;
                        }

                        index++;
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                }
            }

            await RerenderValidations();

            // Removing the handler before adding it keeps exactly one OnRerendered subscription
            // per question, whether the question is new or was already present.
            foreach (var q in Questions)
            {
                q.OnRerendered -= OnRerenderQuestion;
                q.OnRerendered += OnRerenderQuestion;
            }
        }
        finally
        {
            _isRendering = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the grouped validation messages with the current section's, opening the panel only
    /// when there are messages. It rerenders the question at each group's Position in Questions.
    /// The union of old and new groups means questions whose messages just disappeared are
    /// refreshed too. Each such question's top-level parent is reported as changed, so the
    /// containing row refreshes.
    /// </summary>
    private async Task RerenderValidations()
    {
        Assessment.IsLoading = true;

        _currentSection.UpdateValidationMessageGrouped();

        var newValidationModels = _currentSection.ValidationMessageGrouped.ToList();
        var existingValidationModels = ValidationMessages.ToList();

        ValidationMessages.ReplaceRangeWithoutResetEvent(newValidationModels, true);

        OnPropertyChanged(nameof(EnableValidationMessages));

        //Show validation messages, if there are any.
        ShowValidationMessages = ValidationMessages.Any();

        if (ShowValidationMessages || existingValidationModels.Any())
        {
            // Parents are looked up among all visible questions of the section, not only the
            // display list, so nested questions can still reach their top-level ancestor.
            var allVisibleQuestions = CurrentSection.AllVisibleQuestions.ToList();

            foreach (var group in existingValidationModels.Union(newValidationModels))
            {
                var question = Questions.ElementAtOrDefault(group.Position);
                if (question != null)
                {
                    await question.RerenderAsync(false, true, false);

                    var parentQuestion = GetParent(question, allVisibleQuestions);
                    if (parentQuestion != null)
                    {
                        Questions.ReportItemChange(parentQuestion);
                    }
                }
            }
        }

        Assessment.IsLoading = false;

        OnPropertyChanged(nameof(SectionValidationMessage));
        OnPropertyChanged(nameof(ShowErrors));
        OnPropertyChanged(nameof(ShowWarnings));
    }

    private void OnRerenderQuestion(object? sender, bool e)
    {
        // Turns a question's own rerender into an item-change report, so the bound list redraws
        // that row.
        Questions.ReportItemChange(sender as BaseQuestionViewModel);
    }

    /// <summary>
    /// Section visibility is recomputed on a full pass (null answer) or when the changed question
    /// is a care type question or has section dependencies. Otherwise the current list is kept and
    /// false is returned. The result is true only when no section was selected and the first
    /// visible one was chosen, which tells the caller to refresh the section bindings.
    /// </summary>
    private bool UpdateVisibleSectionVMs(AnswerModel? answerChanged)
    {
        if (answerChanged != null && !answerChanged.Question.IsCareTypeQuestion && !answerChanged.Question.HasSectionDependencies)
        {
            return false;
        }

        var newVisibleModels = AssessmentSections.Where(se => se.IsVisible)
                                                 .OrderBy(s => s.Section?.SectionOrder)
                                                 .ToList();

        // _totalSections follows the visible count, so progress and HasNextSection ignore hidden
        // sections.
        _totalSections = newVisibleModels.Count;

        AssessmentSectionsVisible.ReplaceRange(newVisibleModels);

        if (CurrentSection == null)
        {
            CurrentSection = newVisibleModels.FirstOrDefault();
            return true;
        }

        return false;
    }

    private static void ExecuteCommand(Action action)
    {
        action.Invoke();
    }

    private static void ExecuteCommand<T>(T param, Action<T> function)
    {
        function.Invoke(param);
    }

    private void ChangeSection(AssessmentSectionVM section)
    {
        if (CurrentSection == section)
        {
            return;
        }

        CurrentSection = section;
    }

    /// <summary>
    /// Reads the index from the visible list instead of the cached field, so a list changed by
    /// validation is respected. Index 0 or a section that is not found does nothing.
    /// </summary>
    private void OnPreviousSection()
    {
        var currentIndex = AssessmentSectionsVisible.IndexOf(CurrentSection);

        if (currentIndex > 0)
        {
            ChangeCurrentSectionByIndex(currentIndex - 1);
        }
    }

    /// <summary>
    /// If the current section is not in the visible list, IndexOf gives -1 and this moves to index
    /// 0, the first visible section.
    /// </summary>
    private void OnNextSection()
    {
        var currentIndex = AssessmentSectionsVisible.IndexOf(CurrentSection);

        if (currentIndex < AssessmentSectionsVisible.Count - 1)
        {
            ChangeCurrentSectionByIndex(currentIndex + 1);
        }
    }

    /// <summary>
    /// The model is marked loading only while the section's answers are cleared. Afterwards the
    /// assessment is revalidated, and once that completes every question is reported as changed and
    /// IsBusy is cleared on the main thread.
    /// </summary>
    private async Task ClearSectionAsync()
    {
        IsBusy = true;
        Assessment.IsLoading = true;

        await CurrentSection.ClearAsync();
        Assessment.IsLoading = false;

        Assessment.Validate(null, async _ =>
        {
            await InvokeOnMainThreadAsync(() =>
            {
                foreach (var question in Questions)
                {
                    Questions.ReportItemChange(question);
                }

                IsBusy = false;
            });
        }, false);
    }

    /// <summary>
    /// Only the upper bound is checked here; the previous and next handlers never pass a negative
    /// index.
    /// </summary>
    private void ChangeCurrentSectionByIndex(int index)
    {
        var visibleSections = AssessmentSectionsVisible;

        if (visibleSections.Count() > index)
        {
            ChangeSection(visibleSections[index]);
        }
    }

    /// <summary>
    /// Mirrors the model's UIVersion.IsCurrent into IsVersionValid; nothing happens before an
    /// assessment is set.
    /// </summary>
    private void CheckVersionValidity()
    {
        if (Assessment != null)
        {
            IsVersionValid = Assessment.UIVersion.IsCurrent;
            OnPropertyChanged(nameof(IsVersionValid), true);
        }
    }

    private bool _isBusy;
    private int _currentSectionIndex;
    private int _totalSections;
    private bool _isVersionValid;
    private bool _isRendering;

    /// <summary>
    /// Returns an empty sequence before Prepare has run. Each visible section is rerendered so
    /// DisplayText is current, and the text is mapped by question id. Dictionary.Add throws if two
    /// visible questions share an id. Each record is updated from the model and that map, and only
    /// visible header records are returned, ordered by Order.
    /// </summary>
    public async Task<IEnumerable<SummaryRecordVM>> GetSummaryAsync()
    {
        if (_assessmentSummaryRaw == null)
        {
            return Enumerable.Empty<SummaryRecordVM>();
        }

        var answersDisplayed = new Dictionary<int, string>();

        foreach (var section in AssessmentSectionsVisible)
        {
            await section.RerenderAsync();

            foreach (var question in section.AllVisibleQuestions)
            {
                answersDisplayed.Add(question.QuestionId, question.DisplayText);
            }
        }

        var result = _assessmentSummaryRaw.ToList();

        foreach (var record in result)
        {
            record.Update(Assessment, answersDisplayed);
        }

        return result.Where(re => re.IsVisible && re.IsAHeader)
                    .OrderBy(rec => rec.Order)
                    .ToList();
    }

    /// <summary>
    /// Questions in every section, visible or not, are flagged ShouldDispose. The bound collections
    /// are disposed before the base class, and finalization is suppressed afterwards.
    /// </summary>
    public override void Dispose()
    {
        // The handlers that Prepare attached are detached, so the assessment no longer calls back.
        if (Assessment is not null)
        {
            Assessment.OnValidationStarted -= OnValidationStartedCallback;
            Assessment.OnValidationCompleted -= OnValidationCompletedCallback;
        }

        foreach (var question in AssessmentSections.SelectMany(x => x.AllQuestions))
        {
            question.ShouldDispose = true;
        }

        AssessmentSectionsVisible.Dispose();
        AssessmentValidations.Dispose();
        Questions.Dispose();
        ValidationMessages.Dispose();

        base.Dispose();

        GC.SuppressFinalize(this);
    }
}
