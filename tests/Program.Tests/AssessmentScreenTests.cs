using Stubs.Server;
using toolbox.mobile.services.analytics.google;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Assessments.Ui.ViewModels;
using Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Services.Interfaces;

namespace Program.Tests;

public class AssessmentScreenTests
{
    [Fact]
    public async Task A_prepared_assessment_shows_its_first_section_with_its_visible_questions_and_progress()
    {
        var (vm, assessment, _) = await PreparedAsync();

        Assert.True(assessment.IsConfigured);
        // Support is absent because question 2 is unanswered; the next tests show that a Yes adds
        // it.
        Assert.Equal(["Triage", "Daily living", "Health"], vm.AssessmentSectionsVisible.Select(s => s.Name));
        Assert.Same(vm.AssessmentSectionsVisible[0], vm.CurrentSection);
        Assert.True(vm.CurrentSection.IsSelected);
        // Question 3 is missing until question 2 is answered No, as the next test shows.
        Assert.Equal([1, 2, 4, 5, 6, 7, 138], vm.Questions.Select(q => q.QuestionId));
        // Index 5 is question 7, a label, which becomes LabelInfoVM.
        Assert.IsType<LabelInfoVM>(vm.Questions[5]);
        // The health-conditions question in Health, question 30, gets the repeating view model.
        Assert.IsType<RepeatingHealthConditionsVM>(vm.AssessmentSectionsVisible[2].AllQuestions.Single(q => q.QuestionId == 30));
        Assert.True(vm.IsVersionValid);
        Assert.False(vm.HasPreviousSection);
        Assert.True(vm.HasNextSection);

        // Triage and daily living wait for mandatory answers.
        Assert.False(vm.IsValid);
        // One valid section out of three gives 33 percent. The next test gets 67 for two out of
        // three, so the figure is rounded to the nearest whole number.
        Assert.Equal(1, vm.ProgressSectionsValid);
        Assert.Equal(33, vm.ProgressPercentComplete);
        Assert.Equal(33, assessment.ProgressComplete);

        // Read-only and back.
        vm.IsEnabled = false;
        Assert.True(assessment.Readonly);
        Assert.False(vm.CanClearSection);
        // Pending work from the switch to read-only is allowed to finish before the screen is
        // enabled again.
        await Until(() => !vm.IsBusy);
        vm.IsEnabled = true;
        Assert.True(vm.CanClearSection);

        var summary = await vm.GetSummaryAsync();
        Assert.Equal(["Triage", "Daily living"], summary.Select(r => r.Title));

        var notified = new List<string>();
        vm.PropertyChanged += (_, e) => notified.Add(e.PropertyName);
        // Rerender raises PropertyChanged for the progress percentage, among others.
        await vm.Rerender();
        Assert.Contains(nameof(vm.ProgressPercentComplete), notified);

        // Dispose empties the shown list and marks the questions of every section, visible or not,
        // to be disposed.
        vm.Dispose();
        Assert.Empty(vm.Questions);
        Assert.All(vm.AssessmentSections.SelectMany(s => s.AllQuestions), q => Assert.True(q.ShouldDispose));
    }

    [Fact]
    public async Task An_answer_that_shows_a_question_adds_it_to_the_questions_and_is_handed_on()
    {
        var (vm, assessment, changed) = await PreparedAsync();
        var livesAlone = assessment.GetAnswerByQuestionId(2);

        // The score is set before the value, the same order that ChangeAsync in AssessmentTests
        // uses.
        livesAlone.AnswerScore = 0;
        livesAlone.AnswerValue = "No";

        // A No inserts question 3 between 2 and 4 in the shown list.
        await Until(() => vm.Questions.Select(q => q.QuestionId).SequenceEqual([1, 2, 3, 4, 5, 6, 7, 138]));
        // The callback given to Prepare receives the changed answer.
        await Until(() => changed.Contains(livesAlone));

        // Answered, with who lives with the client and the age, the triage is valid.
        assessment.GetAnswerByQuestionId(3).AnswerValue = "Daughter";
        assessment.GetAnswerByQuestionId(4).AnswerValue = "80";
        // Two valid sections out of three make 67 on both the screen and the assessment.
        await Until(() => vm.ProgressSectionsValid == 2 && assessment.ProgressComplete == 67);
        Assert.True(vm.CurrentSection.IsValid);
        var triage = (await vm.GetSummaryAsync()).First();
        // The summary pairs each question's text with its answer value.
        Assert.Contains(new KeyValuePair<string, string>("Does the client live alone?", "No"), triage.Answers);
    }

    [Fact]
    public async Task An_answer_that_shows_a_section_adds_it_to_the_screen()
    {
        var (vm, assessment, _) = await PreparedAsync();
        var livesAlone = assessment.GetAnswerByQuestionId(2);

        // A Yes inserts Support before Health, keeping questionnaire order.
        livesAlone.AnswerScore = 1;
        livesAlone.AnswerValue = "Yes";

        await Until(() => vm.AssessmentSectionsVisible.Select(s => s.Name).SequenceEqual(["Triage", "Daily living", "Support", "Health"]));
    }

    [Fact]
    public async Task A_failed_validation_shows_its_message_at_the_question_that_gives_it()
    {
        var (vm, assessment, _) = await PreparedAsync();
        // Next moves to Daily living, whose first shown question is 10.
        vm.NextSectionCommand.Execute(null);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);

        // Scores 2 and 3 make question 13's calculated total 5, and that total fails a validation
        // on this pathway.
        assessment.GetAnswerByQuestionId(11).AnswerScore = 2;
        assessment.GetAnswerByQuestionId(11).AnswerValue = "2";
        assessment.GetAnswerByQuestionId(12).AnswerScore = 3;
        assessment.GetAnswerByQuestionId(12).AnswerValue = "3";

        await Until(() => vm.ValidationMessages.Count == 1 && vm.ShowErrors);
        var message = vm.ValidationMessages.Single();
        Assert.Equal("Daily living score is too high for this pathway", message.Message);
        // Position indexes the shown questions and lands on question 13, the calculated total.
        Assert.Equal(13, vm.Questions[message.Position].QuestionId);
        Assert.StartsWith("The following error conditions", vm.SectionValidationMessage);
        // The failure counts as an error and not as a warning.
        Assert.False(vm.ShowWarnings);
        Assert.False(vm.CurrentSection.IsValid);
        Assert.Contains(vm.AssessmentValidations, v => v.Message == message.Message);
    }

    [Fact]
    public async Task Next_previous_and_change_move_between_the_visible_sections()
    {
        var (vm, _, _) = await PreparedAsync();
        var triage = vm.CurrentSection;
        // Copied now so the old section's questions can still be checked after the screen leaves
        // it.
        var triageQuestions = triage.AllQuestions.ToList();

        vm.NextSectionCommand.Execute(null);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
        Assert.Equal("Daily living", vm.SectionName);
        Assert.True(vm.HasPreviousSection && vm.HasNextSection);
        Assert.False(triage.IsSelected);
        // Leaving a section marks all of its questions to be disposed.
        Assert.All(triageQuestions, q => Assert.True(q.ShouldDispose));

        // Health is the third and last visible section, and it starts at question 26.
        vm.ChangeSectionCommand.Execute(vm.AssessmentSectionsVisible[2]);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 26 && !vm.IsBusy);
        Assert.False(vm.HasNextSection);
        // On the last section Next leaves the screen where it is, which is why no wait is needed.
        vm.NextSectionCommand.Execute(null);
        Assert.Equal("Health", vm.SectionName);

        vm.PreviousSectionCommand.Execute(null);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
        vm.PreviousSectionCommand.Execute(null);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 1 && !vm.IsBusy);
        Assert.Same(triage, vm.CurrentSection);
        Assert.False(vm.HasPreviousSection);
        Assert.Equal(7, vm.Questions.Count);

        // Rebuilt, the screen stays on the section it showed.
        vm.NextSectionCommand.Execute(null);
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
        var dailyLiving = vm.CurrentSection;
        var rerendered = new TaskCompletionSource();
        // The callback signals when rebuilding ends. The sections are new objects, so the current
        // one is matched by name and not by reference.
        vm.RerenderAssessment(() => rerendered.TrySetResult());
        await rerendered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
        Assert.NotSame(dailyLiving, vm.CurrentSection);
        Assert.Equal("Daily living", vm.SectionName);
        // After the rebuild, the shown questions are exactly the new current section's visible
        // display questions.
        Assert.Equal(vm.CurrentSection.AllVisibleQuestionsForDisplay, vm.Questions);
    }

    [Fact]
    public async Task Clearing_a_section_empties_its_answers()
    {
        // Answers kept from before: loading them changes nothing, the clear does.
        var (vm, assessment, _) = await PreparedAsync(new AnswerModel { QuestionId = 2, AnswerValue = "Yes", AnswerScore = 1 },
                                                      new AnswerModel { QuestionId = 4, AnswerValue = "80" });
        // With question 2 answered Yes, question 3 stays hidden, and the age in question 4 is
        // enough for triage to be valid on load.
        Assert.True(vm.CurrentSection.IsValid);

        await vm.ClearSectionCommand.ExecuteAsync();

        // A question with no answer object passes this check as well as one whose value is null.
        Assert.All(assessment.GetSections().First().GetAllQuestions(), q => Assert.Null(q.Answer?.AnswerValue));
        // Validity is recomputed after the clear finishes, so it is polled.
        await Until(() => !vm.IsBusy && !vm.CurrentSection.IsValid);
    }

    [Fact]
    public void The_factory_gives_each_question_type_its_view_model()
    {
        var factory = TestApp.Get<QuestionUIFactory>();

        // The type name and the attribute names alone choose the view model.
        Assert.IsType<MainHeaderVM>(factory.Create(Question("mainheader")));
        Assert.IsType<CopyrightVM>(factory.Create(Question("label", "CalloutQuote", "Copyright")));
        Assert.IsType<AddAsVM>(factory.Create(Question("bool", "Check", "AddAs")));
        var text = Assert.IsType<TextVM>(factory.Create(Question("text", "HalfText", "QuarterText")));
        // HalfText and QuarterText together set both width flags on a single TextVM.
        Assert.True(text.IsHalfWidth && text.IsQuarterWidth);
        // MultiLine wins over HalfText.
        Assert.IsType<TextMultilineVM>(factory.Create(Question("text", "MultiLine", "HalfText")));
        Assert.IsType<ImageGroupVM>(factory.Create(Question("group", "ImageGroup")));

        // A segmented list needs no health conditions; a health-condition list does.
        Assert.IsType<ListButtonsVM>(factory.Create(Question("list", "HealthConditionType", "ShowAsSegmentedControl")));
        // A health-condition list throws while the factory has no health conditions. Setting even
        // an empty versioned list is enough.
        Assert.Throws<Exception>(() => factory.Create(Question("list", "HealthConditionType")));
        factory.AssessmentHealthConditions = new LovVersionedData { Version = "3", Lov = [] };
        Assert.IsType<ListHealthConditionsVM>(factory.Create(Question("list", "HealthConditionType")));

        // Type names are case-sensitive: "bool" works with attributes above, but "Bool" is unknown
        // and throws.
        Assert.Throws<Exception>(() => factory.Create(Question("Bool")));
    }

    [Fact]
    public async Task Commands_run_their_action_and_log_it()
    {
        // These are the same settings as AnalyticsTests, except that a limit of 1 makes every
        // event fill the queue on its own.
        var settings = TestApp.Get<ISettingService>();
        var store = TestApp.ServerGet<AnalyticsStore>();
        settings.GoogleAnalyticsAPISecret = store.ApiSecret;
        settings.GoogleAnalyticsMeasurementId = store.MeasurementId;
        settings.GoogleAnalyticsEventLimit = 1;
        settings.UserLogin = "assessor";
        settings.LoginId = "1-ABC";
        settings.SendGoogleAnalyticsBatchedOnEventSend = false;
        TestApp.Get<GAnalyticsManager>().ClearQueue();
        store.Batches.Clear();
        try
        {
            var (vm, _, _) = await PreparedAsync();
            vm.NextSectionCommand.Execute(null);
            await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
            vm.ChangeSectionCommand.Execute(vm.AssessmentSectionsVisible[2]);
            await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 26 && !vm.IsBusy);
            vm.PreviousSectionCommand.Execute(null);
            await Until(() => vm.Questions.FirstOrDefault()?.QuestionId == 10 && !vm.IsBusy);
            await vm.ClearSectionCommand.ExecuteAsync();

            // Each command should log one user_action named after it with AssessmentVM as the
            // source. Posts may arrive in any order, so both sides are sorted.
            var names = new[] { "Next section", "Change section", "Previous section", "Clear section" };
            // The batches are copied before being read because posts keep arriving while the poll
            // runs.
            var actions = await TestNetwork.Poll(() => store.Batches.ToList().SelectMany(b => b.GetProperty("events").EnumerateArray())
                                                           .Where(e => e.GetProperty("name").GetString() == "user_action")
                                                           .Select(e => e.GetProperty("params"))
                                                           .ToList(),
                                                 a => a.Count >= names.Length);
            Assert.Equal(names.Order(), actions.Select(a => a.GetProperty("ac_action_name").GetString()).Order());
            Assert.All(actions, a => Assert.Equal("AssessmentVM", a.GetProperty("ac_action_source").GetString()));
        }
        finally
        {
            // Sign out and empty the queue even when an assertion fails, so later analytics tests
            // start clear.
            settings.UserLogin = null;
            TestApp.Get<GAnalyticsManager>().ClearQueue();
        }
    }

    /// <summary>
    /// Builds an unsaved question with only a type name and attribute names, which is all the
    /// factory needs to choose.
    /// </summary>
    private static QuestionModel Question(string type, params string[] attributes) => new()
    {
        QuestionType = new QuestionTypeModel { QuestionTypeName = type },
        QuestionAttributeValues = attributes.Select(name => new QuestionAttributeValueModel { Name = name }).ToList()
    };

    /// <summary>
    /// The screen of a new IAT assessment on the current version, with the answers given kept from
    /// before, once its first section shows and every visible section is drawn.
    /// </summary>
    internal static async Task<(AssessmentVM Vm, AssessmentModel Assessment, List<AnswerModel> Changed)> PreparedAsync(params AnswerModel[] keptAnswers)
    {
        // The first caller starts the sign-in and download; later callers await the same task.
        await QuestionnairesKept.Value;
        var assessment = new AssessmentModel
        {
            Id = Guid.NewGuid().ToString(),
            AssessmentType = "Home support",
            UIVersion = await TestApp.Get<VersionRepository>().GetUIVersionAsync("Home support", DateTimeOffset.Now)
        };
        // Kept answers take the new assessment's id before they are added, as saved answers would
        // have it.
        foreach (var answer in keptAnswers)
        {
            answer.AssessmentId = assessment.Id;
            assessment.Answers.Add(answer);
        }

        var vm = TestApp.Get<AssessmentVM>();
        var changed = new List<AnswerModel>();
        // The list is locked in case the callback runs off the test's thread.
        await vm.Prepare(assessment, answer =>
        {
            lock (changed)
            {
                changed.Add(answer);
            }
            return Task.CompletedTask;
        });
        // Ready means: a current section with questions shown, nothing busy, every visible section
        // built, loading over, and the assessment's stored progress equal to the screen's.
        await Until(() => vm.CurrentSection != null && !vm.IsBusy && vm.Questions.Count > 0
                          && vm.AssessmentSectionsVisible.All(s => s.AllQuestions.Any())
                          && assessment.ProgressComplete == vm.ProgressPercentComplete && !assessment.IsLoading);
        return (vm, assessment, changed);
    }

    /// <summary>
    /// Lazy runs the sign-in and the configuration download once for all tests in this class.
    /// </summary>
    private static readonly Lazy<Task> QuestionnairesKept = new(async () =>
    {
        Assert.True((await TestNetwork.SignIn()).success);
        await TestApp.Get<VersionRepository>().DownloadConfigurationsAsync();
    });

    /// <summary>
    /// Waits up to 30 seconds for the condition, read while the screen may be updating.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        // The done predicate is the identity, so Poll returns the condition's last value, and that
        // value must be true within the wait.
        Assert.True(await TestNetwork.Poll(() =>
        {
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                // Reading the view model's collections while it changes them can throw, which
                // counts as not done yet.
                return false;
            }
        }, done => done));
    }
}
