/*
 * Checks the three versions of the IAT classification processor against referrals built in memory.
 * Each test resolves one concrete version from the test application container. Referral turns
 * (question, answer) pairs into an assessment whose questions carry each pair's name as title and
 * server id. It stores integers as scores and strings as values, then maps answers to questions so
 * the processors can read them. Scores supplies a default set of score answers that tests shift
 * one at a time to land in a chosen band, and Prompts builds the server model that LoadPrompts
 * reads flags from.
 */
using Toolbox.Mobile.Assessments.AlgorithmProcessors;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.SupportPlan;
using Toolbox.Mobile.Services.Models.Assessments;
using V10 = Toolbox.Mobile.Assessments.AlgorithmProcessors.V10;
using V11 = Toolbox.Mobile.Assessments.AlgorithmProcessors.V11;
using V12 = Toolbox.Mobile.Assessments.AlgorithmProcessors.V12;

namespace Program.Tests;

public class ClassificationTests
{
    /// <summary>
    /// A coded health condition answer that the version 10 case 1 check adds as a fifth condition,
    /// and which the test expects not to be counted.
    /// </summary>
    private const string NoHealthConditions = "0000:No health conditions present:No health conditions present";

    [Fact]
    public void Version_10_decides_HCP_or_CHSP_from_the_answers_it_reads()
    {
        // Resolved by concrete type, so the whole test runs against the version 10 algorithm only.
        var processor = TestApp.Get<V10.IATClassificationAlgorithmProcessor>();
        (string, object)[] required = [("FUN.FunctionalSum", 20), ("FUN.OarsIadlSum", 8), ("client_ExperiencesDifficultySleeping_Bln", 0),
                                       ("client_HeavyHousework", 0), ("client_FeelsLonelyDownOrSociallyIsolated", 0)];
        // Added on top of the five required answers: alone it gives CHSP, and with care
        // coordination support it gives HCP.
        const string carerAvailability = "carer_FactorsAffectingCareAvailabilitySustainability_Bln";

        // Case 8: the carer's availability is affected and the carer coordinates care.
        var referral = Referral([.. required, (carerAvailability, 1), ("carer_CarerProvidesCareCoordinationSupport_Bln", 1)]);
        // With all required answers present the outcome can be computed, and the detailed outcome
        // string starts with the outcome followed by the case 0 match flag.
        Assert.True(processor.CanCalculateIATOutcome(referral));
        Assert.Equal("HCP", processor.CalculateIATClassification(referral));
        Assert.StartsWith("HCP - IAT Outcome: meetsCase0=False", processor.CalculateIATOutcome(referral, showMatchDetail: true));
        // The same referral without the care coordination answer keeps only the availability flag,
        // and the test expects the CHSP outcome.
        Assert.Equal("CHSP", processor.CalculateIATOutcome(Referral([.. required, (carerAvailability, 1)])));

        // Case 1 needs five health conditions; "no conditions" does not count as one.
        (string, object)[] case1 = [("FUN.FunctionalSum", 40), ("FUN.OarsIadlSum", 8), ("client_ExperiencesDifficultySleeping_Bln", 1),
                                    ("client_HeavyHousework", 0), ("client_FeelsLonelyDownOrSociallyIsolated", 1)];
        // Builds four distinct conditions, "0401:Condition 1" through "0404:Condition 4", so that
        // the fifth entry added in each assertion is the only difference between the HCP and CHSP
        // cases.
        var conditions = Enumerable.Range(1, 4).Select(i => ("healthCondition_HealthConditionType", (object)$"040{i}:Condition {i}")).ToArray();
        Assert.Equal("HCP", processor.CalculateIATOutcome(Referral([.. case1, .. conditions, ("healthCondition_HealthConditionType", "1301:Osteoarthritis")])));
        // With the no-conditions entry as the fifth answer only four conditions count, case 1 is
        // not met and the outcome falls back to CHSP.
        Assert.Equal("CHSP", processor.CalculateIATOutcome(Referral([.. case1, .. conditions, ("healthCondition_HealthConditionType", NoHealthConditions)])));

        // A missing required answer: no outcome, unless an active home care package decides it;
        // the classification checks the answers first.
        var missing = Referral(required.Skip(1).ToArray());
        // Skip(1) drops FUN.FunctionalSum, the first required answer, so the outcome cannot be
        // calculated and comes back as an empty string.
        Assert.False(processor.CanCalculateIATOutcome(missing));
        Assert.Equal("", processor.CalculateIATOutcome(missing));
        // An active home care package in the support plan summary is enough to make the outcome
        // HCP even with the answer absent.
        missing.Assessment.SupportPlanSummary = new SupportPlanSummaryModel { HasActiveHCP = true };
        Assert.Equal("HCP", processor.CalculateIATOutcome(missing));
        Assert.Equal("", processor.CalculateIATClassification(missing));
        // A referral with no assessment at all classifies to an empty string rather than failing.
        Assert.Equal("", processor.CalculateIATClassification(new IATReferralModel()));

        // Version 10 does not raise the restorative care prompt for this referral.
        Assert.False(processor.CalculateRCPPrompt(referral));
        referral.Assessment.RCPPromptFlag = true;
        // A server answer of No leaves a flag that was already true untouched, so version 10 is
        // not expected to overwrite the RCP flag.
        processor.LoadPrompts(referral.Assessment, Prompts(("RCP Prompt", "No")));
        Assert.True(referral.Assessment.RCPPromptFlag);
    }

    [Fact]
    public void Version_11_classifies_by_the_bands_and_has_no_prompts()
    {
        var processor = TestApp.Get<V11.IATClassificationAlgorithmProcessor>();
        // Functional 27 with needs met 30 and every other score at its neutral default.
        var referral = Referral(Scores(27, 30));
        Assert.True(processor.CanCalculateIATOutcome(referral));
        // This pair falls in classification 3 with no complexity added.
        Assert.Equal("SaH Classification 3", processor.CalculateIATOutcome(referral));
        Assert.False(processor.CalculateRCPPrompt(referral));
        // Version 11 ignores the server's RCP answer, so a Yes still leaves the flag false.
        processor.LoadPrompts(referral.Assessment, Prompts(("RCP Prompt", "Yes")));
        Assert.False(referral.Assessment.RCPPromptFlag);
    }

    [Theory]
    [InlineData(11)]
    [InlineData(12)]
    public void The_bands_give_their_outcome_and_complexity_the_next_one(int version)
    {
        // Runs the same band expectations through version 11 and version 12, which share the base
        // type Processor returns.
        var processor = Processor(version);
        // Functional 45 with needs met 36 is a CHSP band, and functional 38 with needs met 32
        // stays CHSP even with frailty 3.
        Assert.Equal("CHSP", processor.CalculateIATClassification(Referral(Scores(45, 36))));
        Assert.Equal("CHSP", processor.CalculateIATClassification(Referral(Scores(38, 32, frail: 3))));
        Assert.Equal("CHSP", processor.CalculateIATClassification(Referral(Scores(38, 20))));
        // Functional 38 with needs met 20 is CHSP alone, but frailty 3 makes the needs complex and
        // moves it to the next outcome, classification 1.
        Assert.Equal("SaH Classification 1", processor.CalculateIATClassification(Referral(Scores(38, 20, frail: 3))));
        Assert.Equal("SaH Classification 2", processor.CalculateIATClassification(Referral(Scores(32, 29))));
        // 27 with 30 is classification 3 on its own, as the version 11 test shows; a PHQ score of
        // 2 adds complexity and lifts it to 4.
        Assert.Equal("SaH Classification 4", processor.CalculateIATClassification(Referral(Scores(27, 30, phq: 2))));
        Assert.Equal("SaH Classification 6", processor.CalculateIATClassification(Referral(Scores(20, 25))));
        // Functional 10 with needs met 10 and cognition 1 gives classification 8.
        Assert.Equal("SaH Classification 8", processor.CalculateIATClassification(Referral(Scores(10, 10, cognitive: 1))));
        // Past every band.
        Assert.Equal("", processor.CalculateIATClassification(Referral(Scores(50, 36))));
    }

    [Theory]
    [InlineData(11)]
    [InlineData(12)]
    public void A_missing_score_cannot_be_classified_and_a_client_with_no_needs_is_ineligible(int version)
    {
        var processor = Processor(version);
        // Removing only FUN.NeedsMetSum is enough to stop classification.
        var missing = Referral(Scores(27, 30).Where(s => s.Question != "FUN.NeedsMetSum").ToArray());
        Assert.False(processor.CanCalculateIATOutcome(missing));
        Assert.Equal("", processor.CalculateIATOutcome(missing));
        // A referral with no assessment can neither be calculated nor classified, and the
        // classification is an empty string.
        Assert.False(processor.CanCalculateIATOutcome(new IATReferralModel()));
        Assert.Equal("", processor.CalculateIATClassification(new IATReferralModel()));

        // The combination wins over the band it falls in.
        Assert.Equal("Ineligible for CHSP/SaH", processor.CalculateIATClassification(Referral(Scores(45, 36, oars: 14, barthel: 20))));
        // OARS 14 with Barthel 20 makes the client ineligible although 45 with 36 is a CHSP band,
        // while Barthel 19 breaks that combination and the band's CHSP stands.
        Assert.Equal("CHSP", processor.CalculateIATClassification(Referral(Scores(45, 36, oars: 14, barthel: 19))));

        // The base classification wins: an end-of-life referral needs no scores.
        missing.EndOfLifePathway = EndOfLifePathwayTypeModel.PartA;
        // Reuses the referral without a needs met score, so only the end-of-life pathway, PartA
        // here, can produce this classification.
        Assert.Equal("SAH End-Of-Life", processor.CalculateIATClassification(missing));
    }

    [Fact]
    public void Version_12_prompts_for_the_restorative_care_pathway_from_the_regression_and_the_episode()
    {
        var processor = TestApp.Get<V12.IATClassificationAlgorithmProcessor>();
        // Version 12 gives the same band result as version 11 for 27 with 30.
        Assert.Equal("SaH Classification 3", processor.CalculateIATOutcome(Referral(Scores(27, 30))));

        // An independent Barthel score lifts the regression over its cut-off; a taken SaH outcome
        // then prompts.
        var independent = Referral(Scores(30, 30, barthel: 20, frail: 1));
        // No outcome is stored on the assessment yet, so no prompt is raised even with the
        // regression over its cut-off.
        Assert.False(processor.CalculateRCPPrompt(independent));
        independent.Assessment.IATOutcome = "SaH Classification 2";
        // Storing a SaH classification outcome raises the prompt, and setting end-of-life PartB
        // afterwards does not withdraw it.
        Assert.True(processor.CalculateRCPPrompt(independent));
        independent.EndOfLifePathway = EndOfLifePathwayTypeModel.PartB;
        Assert.True(processor.CalculateRCPPrompt(independent));

        // Barthel 17 with the same scores keeps the regression under the cut-off, so a SaH outcome
        // alone does not prompt.
        var dependent = Referral(Scores(30, 30, barthel: 17, frail: 1));
        dependent.Assessment.IATOutcome = "SaH Classification 2";
        Assert.False(processor.CalculateRCPPrompt(dependent));
        // A robust client scores below the cut-off even when independent.
        var robust = Referral(Scores(30, 30, barthel: 20, frail: 0));
        robust.Assessment.IATOutcome = "CHSP";
        // Frailty 0 with Barthel 20 and a CHSP outcome gives no prompt.
        Assert.False(processor.CalculateRCPPrompt(robust));
        // A goal to regain function lifts it.
        dependent.Assessment.SupportPlan = new SupportPlanModel { GoalsAndRecommendations = new() { Goals = [new GoalModel { Focus = "Regain function" }] } };
        // The goal's Focus text is the only support plan field set, and it is enough to make the
        // dependent referral prompt.
        Assert.True(processor.CalculateRCPPrompt(dependent));
        // An empty referral gives false rather than failing.
        Assert.False(processor.CalculateRCPPrompt(new IATReferralModel()));
    }

    [Fact]
    public void Version_12_after_a_finalised_assessment_prompts_from_the_classification_answers_and_approval_dates()
    {
        var processor = TestApp.Get<V12.IATClassificationAlgorithmProcessor>();
        // The independent, frail profile from the previous test with an ineligible outcome, which
        // prompts while the support plan summary has no finalised assessment.
        var referral = Referral(Scores(30, 30, barthel: 20, frail: 1));
        referral.Assessment.IATOutcome = "Ineligible for CHSP/SaH";
        Assert.True(processor.CalculateRCPPrompt(referral));

        referral.Assessment.SupportPlanSummary = new SupportPlanSummaryModel { Assessments = [new SupportPlanSummaryAssessmentModel { IsFinalised = true }] };
        // A finalised assessment in the summary makes the prompt depend on the classification
        // answers, and with none present it is false.
        Assert.False(processor.CalculateRCPPrompt(referral));

        var answers = referral.Assessment.Assessment.Answers;
        var classification = new AnswerModel { ControlId = "global_Classification", AnswerValue = "CHSP" };
        answers.Add(classification);
        // A global_Classification answer of CHSP brings the prompt back.
        Assert.True(processor.CalculateRCPPrompt(referral));

        // Restorative care pathway selections with approval dates about today.
        classification.AnswerValue = "SaH Restorative Care Pathway";
        // A restorative care pathway selection with no approval dates does not prompt.
        Assert.False(processor.CalculateRCPPrompt(referral));
        // Dates are written as yyyy-MM-dd text relative to today, so the outcome does not depend
        // on the day the test runs.
        answers.Add(new AnswerModel { ControlId = "global_ApprovalCommencementDate_Dte", AnswerValue = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd") });
        var cessation = new AnswerModel { ControlId = "global_ApprovalCessationDate_Dte", AnswerValue = "not a date" };
        answers.Add(cessation);
        // A cessation date that cannot be parsed still gives no prompt.
        Assert.False(processor.CalculateRCPPrompt(referral));
        // An approval that ended two years ago does not prompt.
        cessation.AnswerValue = DateTime.Today.AddYears(-2).ToString("yyyy-MM-dd");
        Assert.False(processor.CalculateRCPPrompt(referral));
        cessation.AnswerValue = DateTime.Today.AddMonths(1).ToString("yyyy-MM-dd");
        // Commencement a month ago and cessation a month ahead put today inside the approval, and
        // the prompt is raised.
        Assert.True(processor.CalculateRCPPrompt(referral));

        // More than two such selections, and not end of life: no prompt.
        answers.Add(new AnswerModel { ControlId = "global_Classification", AnswerValue = "SaH Restorative Care Pathway" });
        answers.Add(new AnswerModel { ControlId = "global_Classification", AnswerValue = "SaH Restorative Care Pathway" });
        // Three restorative care pathway selections now exist and the prompt is withdrawn.
        Assert.False(processor.CalculateRCPPrompt(referral));
        answers.Add(new AnswerModel { ControlId = "global_Classification", AnswerValue = "SAH End-Of-Life" });
        // Adding an end-of-life selection brings the prompt back despite the count.
        Assert.True(processor.CalculateRCPPrompt(referral));
    }

    [Fact]
    public async Task A_served_assessment_once_answered_is_classified_by_the_processor_of_its_version()
    {
        // Takes only the assessment from the assessment screen tests' prepared setup, which is
        // served by the stub server.
        var (_, assessment, _) = await AssessmentScreenTests.PreparedAsync();
        var referral = new IATReferralModel { Assessment = new EpisodeAssessmentModel { Assessment = assessment } };
        var processor = TestApp.Get<V12.IATClassificationAlgorithmProcessor>();
        // The served assessment carries UI version 12.1, which is why the version 12 processor
        // classifies it.
        Assert.Equal(12.1, assessment.UIVersion.AssessmentVersionId);
        // Before any answers the scores cannot be computed.
        Assert.False(processor.CanCalculateIATOutcome(referral));

        // An answer to each score's questions, all scoring 0 but tiredness, a frailty item.
        foreach (var (serverId, value, score) in new[] { ("living_Mobility", "0", 0), ("client_Bathing", "No", 0), ("client_Shopping", "No", 0),
                                                         ("client_FeelTired_Bln", "Yes", 1), ("client_ExperiencesDifficultySleeping_Bln", "No", 0), ("client_MemoryConcerns_Bln", "No", 0) })
        {
            // Each answer is found by server id and given both a score and a displayed value.
            var answer = assessment.GetAnswer(serverId);
            answer.AnswerScore = score;
            answer.AnswerValue = value;
        }

        // Functional 0 and needs met 0 fall in the lowest bands; frailty makes the needs complex.
        Assert.True(await TestNetwork.Poll(() => processor.CanCalculateIATOutcome(referral), done => done));
        // The same classification that functional 10, needs met 10 with cognition 1 gives in the
        // band test.
        Assert.Equal("SaH Classification 8", processor.CalculateIATOutcome(referral));
    }

    [Fact]
    public void Version_12_loads_the_four_prompts_from_the_server_assessment()
    {
        var processor = TestApp.Get<V12.IATClassificationAlgorithmProcessor>();
        var model = new EpisodeAssessmentModel();
        // The fifth attribute differs from the second only in the case of "prompt", and the
        // expected ATOngoingPromptFlag stays false from the second's No.
        processor.LoadPrompts(model, Prompts(("RCP Prompt", "Yes"), ("AT Ongoing Prompt", "No"), ("AT Short-term Prompt", "Yes"), ("HM Short-term Prompt", "Yes"), ("AT Ongoing prompt", "Yes")));
        Assert.Equal((true, false, true, true), (model.RCPPromptFlag, model.ATOngoingPromptFlag, model.ATShortTermPromptFlag, model.HMShortTermPromptFlag));

        // A null server assessment resets all four flags to false instead of keeping their
        // previous values.
        processor.LoadPrompts(model, null);
        Assert.Equal((false, false, false, false), (model.RCPPromptFlag, model.ATOngoingPromptFlag, model.ATShortTermPromptFlag, model.HMShortTermPromptFlag));
    }

    /// <summary>
    /// Any version other than 11 selects version 12.
    /// </summary>
    private static IATClassificationAlgorithmProcessorBase Processor(int version) => version == 11
        ? TestApp.Get<V11.IATClassificationAlgorithmProcessor>()
        : TestApp.Get<V12.IATClassificationAlgorithmProcessor>();

    /// <summary>
    /// The classification's scores: functional, needs met and the rest at values that neither
    /// add complexity nor make the client ineligible unless given.
    /// </summary>
    private static (string Question, object Answer)[] Scores(int functional, int needsMet, int cognitive = 0, int oars = 10, int barthel = 18, int frail = 0, int phq = 0) =>
        [("FUN.FunctionalSum", functional), ("FUN.NeedsMetSum", needsMet), ("PPHF.CognitionSum", cognitive), ("FUN.OarsIadlSum", oars),
         ("FUN.BarthelSum", barthel), ("PPHF.FrailSum", frail), ("PPHF.PhqSum", phq)];

    /// <summary>
    /// A referral whose assessment has a question for each answer, named by it as title and server
    /// id, and answered with it: a number as the score, text as the value.
    /// </summary>
    private static IATReferralModel Referral(params (string Question, object Answer)[] answers)
    {
        // A single Classification section holds every question, and a new Guid id keeps each built
        // assessment distinct.
        var assessment = new AssessmentModel { Id = Guid.NewGuid().ToString(), AssessmentLovs = new AssessmentLovsModel { Sections = [new SectionModel { SectionName = "Classification" }] } };
        for (var i = 0; i < answers.Length; i++)
        {
            var (question, answer) = answers[i];
            // QuestionId counts from 1 in answer order and links each answer to its question, and
            // the pair's name serves as title, server id and control id.
            assessment.AssessmentLovs.Sections[0].Questions.Add(new QuestionModel { QuestionId = i + 1, QuestionTitle = question, ServerId = question });
            // An int is stored both as the score and as its decimal text, so 27 becomes
            // AnswerScore 27 and AnswerValue "27"; any other answer is cast to string, which
            // throws if it is not one.
            assessment.Answers.Add(answer is int score
                ? new AnswerModel { QuestionId = i + 1, ControlId = question, AnswerScore = score, AnswerValue = score.ToString() }
                : new AnswerModel { QuestionId = i + 1, ControlId = question, AnswerValue = (string)answer });
        }
        // Called once all answers are added, so the processors read every answer through its
        // question.
        assessment.MapAnswersToQuestions();
        return new IATReferralModel { Assessment = new EpisodeAssessmentModel { Assessment = assessment } };
    }

    /// <summary>
    /// Each pair becomes an IAT attribute with its question text and answer, keeping the given
    /// order.
    /// </summary>
    private static AssessmentServiceModel Prompts(params (string Question, string Answer)[] attributes) =>
        new() { IATAttributes = attributes.Select(a => new IATAttributeServiceModel { QuestionText = a.Question, Answer = a.Answer }).ToList() };
}
