/*
 * Tests the assessment model without a screen: versions and questionnaires, linking saved answers
 * to questions, visibility, calculations, validations, answer lookups, lists of values, random
 * answers and validator choice. NewAssessmentAsync makes a Home support assessment on the current
 * UI version and wires it with PostInstanceSetup. Unless told not to, it then sets up the
 * questions through SetUpAsync and waits for one whole-assessment validation. ChangeAsync sets an
 * answer's score and then its value, and waits until OnValidationCompleted reports that same
 * answer, so assertions follow directly. Effects that finish later, such as calculated values or
 * section severities, are awaited with Until.
 */
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Assessments.StyleFormulas;
using Toolbox.Mobile.Assessments.Ui.Factories.Validators;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Services.Interfaces;

namespace Program.Tests;

public class AssessmentTests
{
    private readonly QuestionRepository _questionRepository = TestApp.Get<QuestionRepository>();

    [Fact]
    public async Task Questionnaires_come_down_and_one_is_set_up_for_the_assessments_version_and_pathway()
    {
        var assessment = await NewAssessmentAsync(setUp: false);
        Assert.Equal((12.1, 1.0), (assessment.UIVersion.AssessmentVersionId, assessment.UIVersion.UIVersionNumber));
        var versions = TestApp.Get<VersionRepository>();
        // Versions are chosen by date. An earlier date resolves to 12.0, and a date before every
        // version gives null.
        Assert.Equal(12.0, (await versions.GetUIVersionAsync("Home support", new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero))).AssessmentVersionId);
        // UA assessments use the ANACC type, and New assessments are on UI version 1.3.
        Assert.Equal(("ANACC", 1.3), ((await versions.GetUIVersionAsync("UA", DateTimeOffset.Now)).Type, (await versions.GetUIVersionAsync("New", DateTimeOffset.Now)).UIVersionNumber));
        Assert.Null(await versions.GetUIVersionAsync("Home support", new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero)));
        // Lists of values 1 and 3 are the ones active across the downloaded versions.
        Assert.Equal(["1", "3"], (await versions.GetActiveLovVersions()).Order());

        await SetUpAsync(assessment);
        Assert.Equal(["Triage", "Daily living", "Support", "Health"], assessment.GetSections().Select(s => s.SectionName));

        // Set up already: left alone unless forced; end of life wins over exceptional circumstances.
        var questionnaire = assessment.AssessmentLovs;
        // Without forceSetup, the call leaves the set-up questionnaire as the same object, even
        // with different flags.
        assessment.SetupQuestions(_questionRepository, true, true);
        Assert.Same(questionnaire, assessment.AssessmentLovs);
        assessment.SetupQuestions(_questionRepository, true, true, forceSetup: true);
        Assert.Equal(["Triage", "End of life"], assessment.GetSections().Select(s => s.SectionName));
        assessment.SetupQuestions(_questionRepository, false, true, forceSetup: true);
        Assert.Equal("Exceptional circumstances", assessment.GetSections().Last().SectionName);

        var other = await NewAssessmentAsync(setUp: false);
        // Each assessment gets its own question objects; none are shared with another assessment.
        Assert.NotSame(assessment.GetQuestions()[1], (await SetUpAsync(other)).GetQuestions()[1]);

        other.UIVersion = null;
        // Forced setup without a UI version throws.
        Assert.Throws<Exception>(() => other.SetupQuestions(_questionRepository, false, false, forceSetup: true));
    }

    [Fact]
    public async Task Saved_answers_meet_their_questions_with_a_copy_for_each_repeat()
    {
        var assessment = await NewAssessmentAsync(setUp: false);
        assessment.Answers.Add(new AnswerModel { AssessmentId = assessment.Id, QuestionId = 2, AnswerValue = "No" });
        // Two answers to question 33 with different repeat ids become two repeats under the
        // medications question, 32.
        assessment.Answers.Add(new AnswerModel { AssessmentId = assessment.Id, QuestionId = 33, RepeatId = "r1", AnswerValue = "Aspirin" });
        assessment.Answers.Add(new AnswerModel { AssessmentId = assessment.Id, QuestionId = 33, RepeatId = "r2", AnswerValue = "Insulin" });
        // Answers alone, before setup, leave the assessment unconfigured.
        Assert.False(assessment.IsConfigured);

        await SetUpAsync(assessment);

        Assert.True(assessment.IsConfigured);
        Assert.Equal("No", Question(assessment, 2).Answer.AnswerValue);
        var medications = Question(assessment, 32);
        Assert.Equal(["Aspirin", "Insulin"], medications.SubQuestions.Select(q => q.Answer.AnswerValue));
        // Each repeat is a separate question object.
        Assert.NotSame(medications.SubQuestions[0], medications.SubQuestions[1]);

        // Missing answers are created, and the minimum repeat sets where the question asks for them.
        Assert.All(assessment.GetAllQuestions().Where(q => q is not RepeatingQuestionModel), q => Assert.Contains(q.Answer, assessment.Answers));
        // Health conditions, question 30, starts with a single blank repeat that still has its own
        // repeat id.
        var conditions = Question(assessment, 30);
        Assert.Single(conditions.SubQuestions);
        Assert.NotNull(conditions.SubQuestions[0].Answer.RepeatId);

        var readOnly = await NewAssessmentAsync(setUp: false);
        readOnly.Readonly = true;
        readOnly.Answers.Add(new AnswerModel { QuestionId = 2, AnswerValue = "Yes" });
        // A read-only assessment creates no missing answers, so only the one saved answer remains.
        await SetUpAsync(readOnly);
        Assert.Single(readOnly.Answers);

        // A referral marked read-only makes every section read-only.
        assessment.UpdateAssessmentReadonlyState(new BaseReferralModel { IsAssessmentReadonly = true });
        Assert.All(assessment.GetSections(), s => Assert.True(s.IsReadOnly));
    }

    [Fact]
    public async Task A_changed_answer_shows_a_hidden_question_and_makes_it_mandatory()
    {
        var assessment = await NewAssessmentAsync();
        var livesWith = Question(assessment, 3);
        Assert.False(livesWith.IsVisible);

        var started = new List<AnswerModel>();
        // Each started validation reports the answer that began it. A null answer stands for a run
        // over the whole assessment, as question 138 shows below.
        assessment.OnValidationStarted += (_, answer) => started.Add(answer);
        // A No to "lives alone" makes question 3 visible and mandatory, and since it is still
        // empty it is invalid.
        await ChangeAsync(assessment, 2, "No", 0);
        Assert.True(livesWith.IsVisible);
        Assert.True(livesWith.IsMandatory);
        Assert.False(livesWith.IsValid);
        Assert.Contains(Answer(assessment, 2), started);

        await ChangeAsync(assessment, 3, "Daughter");
        Assert.True(livesWith.IsValid);
        // The question that prepopulates from it takes the value.
        Assert.Equal("Daughter", Answer(assessment, 26).AnswerValue);

        // Changes while loading start nothing.
        started.Clear();
        // Answer 5 changes while IsLoading is set. A later real change is then awaited, so any
        // validation the first change had started would already appear in the list.
        assessment.IsLoading = true;
        Answer(assessment, 5).AnswerValue = "1 Jan 2025";
        assessment.IsLoading = false;
        await ChangeAsync(assessment, 6, "High", 1);
        Assert.DoesNotContain(Answer(assessment, 5), started);

        // Question 138 revalidates the whole assessment.
        await ChangeAsync(assessment, 138, "Yes", 1);
        // The whole-assessment run is reported after question 138's own completion, so it is
        // polled.
        await Until(() => started.Contains(null));

        // A question's own attribute validation marks it with its message.
        await ChangeAsync(assessment, 17, new string('x', 31));
        // Thirty-one characters trip the comment question's attribute check, which sets a WARNING
        // and its message on that question.
        Assert.Equal(("WARNING", "Keep the comment short"), (Question(assessment, 17).Severity, Question(assessment, 17).ValidationOutput));
    }

    [Fact]
    public async Task A_calculation_scores_the_answers_it_names()
    {
        var assessment = await NewAssessmentAsync();
        // Scores 2 and 3 on questions 11 and 12 sum to 5 in question 13, and that total is copied
        // to question 15. Question 14 becoming "true" is awaited as the sign that the calculations
        // have run.
        await ChangeAsync(assessment, 11, "2", 2);
        await ChangeAsync(assessment, 12, "3", 3);

        await Until(() => Answer(assessment, 14).AnswerValue == "true");
        Assert.Equal("5", Answer(assessment, 13).AnswerValue);
        Assert.Equal(5, Answer(assessment, 13).AnswerScore);
        Assert.Equal("5", Answer(assessment, 15).AnswerValue);
        // CalculateScore gives the same total as a decimal.
        Assert.Equal(5m, assessment.CalculateScore(Question(assessment, 13)));
        // A calculated question is read-only; a question it reads is not.
        Assert.True(Question(assessment, 13).IsReadOnly);
        Assert.False(Question(assessment, 11).IsReadOnly);
    }

    [Fact]
    public async Task Failed_validations_mark_their_sections_fatal_over_warning()
    {
        var assessment = await NewAssessmentAsync();
        // A Yes to "lives alone" shows Support. Yes to questions 21 and 22 then fills group answer
        // 20 with both helpers, joined by a semicolon.
        await ChangeAsync(assessment, 2, "Yes", 1);
        await ChangeAsync(assessment, 21, "Yes", 1);
        await ChangeAsync(assessment, 22, "Yes", 1);
        Assert.Equal("Family;Neighbour", Answer(assessment, 20).AnswerValue);
        // Scores 3 and 3 total 6, which fails Daily living with FATAL.
        await ChangeAsync(assessment, 11, "3", 3);
        await ChangeAsync(assessment, 12, "3", 3);

        var sections = assessment.GetSections().ToDictionary(s => s.SectionName);
        await Until(() => sections["Daily living"].Severity == "FATAL");
        // Three validations fail: the Daily living total, more than one helper in Support, and no
        // health condition in Health.
        Assert.Equal(3, assessment.FailedValidations.Count);
        Assert.StartsWith("The following error conditions", sections["Daily living"].ValidationMessage);
        Assert.Equal("FATAL", Question(assessment, 13).Severity);
        Assert.Equal(("WARNING", "More than one helper: check who the main carer is"), (sections["Support"].Severity, sections["Support"].ValidationMessage));
        Assert.Equal(("WARNING", "No health condition recorded"), (sections["Health"].Severity, sections["Health"].ValidationMessage));
        // A section with no failed validation has a null severity.
        Assert.Null(sections["Triage"].Severity);

        // "No one" clears the other helpers, and the validation no longer fails.
        await ChangeAsync(assessment, 23, "Yes", 1);
        // Revalidation after this change finishes later, so the cleared severity is polled.
        await Until(() => sections["Support"].Severity == null);
        Assert.Equal("No", Answer(assessment, 21).AnswerValue);

        // Hidden, the group hides its questions.
        await ChangeAsync(assessment, 2, "No", 0);
        Assert.All(Question(assessment, 20).SubQuestions, q => Assert.False(q.IsVisible));
    }

    [Fact]
    public async Task Answers_are_found_by_server_id_title_question_id_and_expression()
    {
        var assessment = await NewAssessmentAsync(setUp: false);
        // Added before setup: two repeats of question 33, one of them numeric.
        assessment.Answers.Add(new AnswerModel { QuestionId = 33, RepeatId = "r1", AnswerValue = "Aspirin" });
        assessment.Answers.Add(new AnswerModel { QuestionId = 33, RepeatId = "r2", AnswerValue = "12" });
        await SetUpAsync(assessment);

        // The server id health_Medication names question 33, and a repeat id picks one of its
        // repeats.
        Assert.Equal("12", assessment.GetAnswer("health_Medication", "r2").AnswerValue);
        Assert.Equal(["Aspirin", "12"], assessment.GetAnswers("health_Medication").Select(a => a.AnswerValue));
        // The singular lookup by title returns the first repeat; the plural form returns both.
        Assert.Equal("Aspirin", assessment.GetAnswerByQuestionTitle("Health.Medication").AnswerValue);
        Assert.Equal(2, assessment.GetAnswersByQuestionTitle("Health.Medication").Count());
        Assert.Equal("12", assessment.GetAnswerByQuestionId(33, "r2").AnswerValue);
        Assert.Null(assessment.GetAnswerByQuestionId(-1));
        // The expression is evaluated over the answers and finds the very same answer instance.
        Assert.Same(assessment.GetAnswer("health_Medication", "r2"), assessment.GetAnswerLinq("QuestionId==33 && AnswerValue==\"12\"", assessment.AssessmentValidator));

        // An expression that fails, or none, gives the default.
        Assert.True(ExpressionEvaluator.Evaluate(null, "NoSuchMember==1", [.. assessment.Answers], true, assessment.AssessmentValidator));
        Assert.Null(ExpressionEvaluator.Evaluate(null, " ", [.. assessment.Answers], default(decimal?), assessment.AssessmentValidator));

        var age = Question(assessment, 4);
        // "12" is numeric. Question 4's answer has no value yet and is not.
        Assert.True(assessment.GetAnswer("health_Medication", "r2").IsNumeric());
        Assert.False(Answer(assessment, 4).IsNumeric());
        // The age question accepts 120 and rejects 121.
        Assert.True(age.IsValidNumberAnswer(new AnswerModel { AnswerValue = "120" }));
        Assert.False(age.IsValidNumberAnswer(new AnswerModel { AnswerValue = "121" }));
        var telephone = Question(assessment, 24);
        // A phone number made of digits and spaces passes; words fail.
        Assert.True(telephone.IsValidTextAnswer(new AnswerModel { AnswerValue = "02 6289 1555" }));
        Assert.False(telephone.IsValidTextAnswer(new AnswerModel { AnswerValue = "call me" }));
        // A repeating question accepts a null answer; an ordinary question does not.
        Assert.True(Question(assessment, 32).IsValidRepeatingAnswer(null));
        Assert.False(age.IsValidRepeatingAnswer(null));
    }

    [Fact]
    public async Task Lists_of_values_come_down_with_the_health_conditions_of_each_version_in_use()
    {
        var assessment = await NewAssessmentAsync(setUp: false);
        var lovs = TestApp.Get<LovsManager>();
        // SyncAsync downloads the lists of values for the active versions and reports success.
        Assert.True(await lovs.SyncAsync(await TestApp.Get<VersionRepository>().GetActiveLovVersions()));

        // The assessment's version names health-condition list 3.
        var healthConditions = await assessment.VersionedHealthConditions(lovs);
        Assert.Equal("3", healthConditions.Version);
        // HealthConditionAnswer joins a condition's parts with colons.
        Assert.Contains(healthConditions.Lov, c => c.HealthConditionAnswer() == "1301:Musculoskeletal system:Osteoarthritis");
        Assert.NotEmpty((await lovs.GetAsync()).AttachmentTypes);

        // A version whose list was not downloaded gives an empty list, and syncing the unknown
        // version 9 reports failure.
        assessment.UIVersion.Version.HealthConditionVersion = "2";
        Assert.Empty((await assessment.VersionedHealthConditions(lovs)).Lov);
        Assert.False(await lovs.SyncAsync(["9"]));
    }

    [Fact]
    public async Task Random_answers_fill_every_visible_question()
    {
        var assessment = await NewAssessmentAsync();
        var lovs = TestApp.Get<LovsManager>();
        Assert.True(await lovs.SyncAsync(await TestApp.Get<VersionRepository>().GetActiveLovVersions()));

        await assessment.PopulateAssessmentWithRandomAnswers(await assessment.VersionedHealthConditions(lovs));
        var validated = new TaskCompletionSource();
        // A null answer asks for the whole assessment to be validated, and its callback ends the
        // wait.
        assessment.Validate(null, _ => { validated.TrySetResult(); return Task.CompletedTask; }, true);
        await validated.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // Only types that take a user's answer are checked, and read-only questions such as
        // calculations are excluded.
        var answerable = new[] { "text", "bool", "list", "integer", "date" };
        var filled = assessment.GetVisibleSections().SelectMany(s => s.GetAllQuestions())
                               .Where(q => q.IsVisible && !q.IsReadOnly && answerable.Contains(q.QuestionType.QuestionTypeName))
                               .ToList();
        Assert.NotEmpty(filled);
        Assert.All(filled, q => Assert.False(string.IsNullOrEmpty(q.Answer.AnswerValue), q.QuestionTitle));
        // The first health condition takes its value from the downloaded list, so it starts with
        // one of these three prefixes.
        Assert.Matches("^(0401|1101|1301):", Question(assessment, 30).SubQuestions[0].Answer.AnswerValue);
        // Random filling gives medications two repeats.
        Assert.Equal(2, Question(assessment, 32).SubQuestions.Count);
    }

    [Fact]
    public void Validators_are_given_by_type_and_version()
    {
        var factory = TestApp.Get<IAssessmentValidatorFactory>();
        // The validator type follows the assessment type and both version numbers.
        Assert.IsType<AssessmentValidator_IAT_11_0_1_0>(factory.CreateAssessmentValidator("IAT", 11.0, 1.0));
        Assert.IsType<AssessmentValidator_IAT_12_0_1_0>(factory.CreateAssessmentValidator("IAT", 12.0, 1.0));
        Assert.IsType<AssessmentValidator_IAT_12_1_1_0>(factory.CreateAssessmentValidator("IAT", 12.1, 1.0));
        Assert.IsType<AssessmentValidator_ANACC_1_0_1_3>(factory.CreateAssessmentValidator("ANACC", 1.0, 1.3));
        // The same type and versions give back the same validator instance.
        Assert.Same(factory.CreateAssessmentValidator("IAT", 12.1, 1.0), factory.CreateAssessmentValidator("IAT", 12.1, 1.0));
        // An unknown type throws ArgumentException, while a known type with an unknown version
        // throws KeyNotFoundException.
        Assert.Throws<ArgumentException>(() => factory.CreateAssessmentValidator("SPR", 1.0, 1.0));
        Assert.Throws<KeyNotFoundException>(() => factory.CreateAssessmentValidator("IAT", 9.0, 1.0));
    }

    /// <summary>
    /// First throws if the set-up assessment has no question with that id.
    /// </summary>
    private static QuestionModel Question(AssessmentModel assessment, int questionId) =>
        assessment.GetAllQuestions().First(q => q.QuestionId == questionId);

    private static AnswerModel Answer(AssessmentModel assessment, int questionId) => assessment.GetAnswerByQuestionId(questionId);

    /// <summary>
    /// An IAT assessment on the current version; set up, linked to its answers and validated once
    /// unless asked not to.
    /// </summary>
    private async Task<AssessmentModel> NewAssessmentAsync(bool setUp = true)
    {
        // The sign-in and configuration download run once for all tests in this class.
        await QuestionnairesKept.Value;
        var assessment = new AssessmentModel
        {
            Id = Guid.NewGuid().ToString(),
            AssessmentType = "Home support",
            UIVersion = await TestApp.Get<VersionRepository>().GetUIVersionAsync("Home support", DateTimeOffset.Now)
        };
        assessment.PostInstanceSetup(TestApp.Get<AssessmentRepository>(), TestApp.Get<IPubSubService>(), TestApp.Get<IAssessmentValidatorFactory>());
        if (setUp)
        {
            await SetUpAsync(assessment);
            var validated = new TaskCompletionSource();
            // Validate must report that it started; the test then waits up to 30 seconds for its
            // callback.
            Assert.True(assessment.Validate(null, _ => { validated.TrySetResult(); return Task.CompletedTask; }, true));
            await validated.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        return assessment;
    }

    private async Task<AssessmentModel> SetUpAsync(AssessmentModel assessment)
    {
        // Both leading flags off give the four sections seen in the first test.
        await assessment.SetupQuestions(false, false, "outlet-1", _questionRepository, TestApp.Get<UserRepository>(), TestApp.Get<LovsManager>(), true);
        return assessment;
    }

    /// <summary>
    /// Lazy runs the sign-in and download once for all tests in this class.
    /// </summary>
    private static readonly Lazy<Task> QuestionnairesKept = new(async () =>
    {
        Assert.True((await TestNetwork.SignIn()).success);
        await TestApp.Get<VersionRepository>().DownloadConfigurationsAsync();
    });

    /// <summary>
    /// Sets an answer as the screen does and waits for its validation to complete.
    /// </summary>
    internal static async Task ChangeAsync(AssessmentModel assessment, int questionId, string value, int? score = null)
    {
        var answer = Answer(assessment, questionId);
        var completed = new TaskCompletionSource();
        // Only completion for this answer ends the wait. Completions for other answers, such as
        // calculated ones, are ignored.
        EventHandler<AnswerModel> onCompleted = (_, validated) =>
        {
            if (validated == answer)
            {
                completed.TrySetResult();
            }
        };
        // Subscribing before the value changes means a completion raised during the assignment is
        // not missed.
        assessment.OnValidationCompleted += onCompleted;
        // The score goes in before the value, so validation started by the value sees both.
        answer.AnswerScore = score;
        answer.AnswerValue = value;
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        assessment.OnValidationCompleted -= onCompleted;
    }

    /// <summary>
    /// Checks every 50 ms for up to 30 seconds, and the final check asserts. Unlike the screen
    /// tests' Until, an exception from the condition is not caught.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 30_000; waited += 50)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }
}
