using System.Collections;
using System.Text.RegularExpressions;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Assessments.StyleFormulas;
using Toolbox.Mobile.Business.Definitions.Extensions;
using Toolbox.Mobile.Business.Definitions.Models;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Core;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Assessments.Extensions;

/// <summary>
/// Assessment extensions
/// </summary>
public static partial class AssessmentModelExtensions
{
    public const string MatchQuestionIdPattern = @"QuestionId==(\d+)";
    /// <summary>
    /// Gets the answer.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="serverId">The server identifier.</param>
    /// <param name="repeatId">The repeat identifier.</param>
    /// <returns></returns>
    public static AnswerModel? GetAnswer(this AssessmentModel? assessment, string? serverId, string? repeatId = null)
    {
        if (assessment == null || string.IsNullOrWhiteSpace(serverId))
            return null;
        // When repeatId is blank, the first question with that id is used, whatever its repeat.
        if (!string.IsNullOrWhiteSpace(repeatId))
            return assessment.GetAllQuestions().FirstOrDefault(q => q.ServerId == serverId && q.Answer?.RepeatId == repeatId)?.Answer;
        return assessment.GetAllQuestions().FirstOrDefault(q => q.ServerId == serverId)?.Answer;
    }

    /// <summary>
    /// Gets answers by repeat identifier.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="serverId">The server identifier.</param>
    /// <returns></returns>
    public static IEnumerable<AnswerModel>? GetAnswers(this AssessmentModel? assessment, string? serverId)
    {
        if (assessment == null || string.IsNullOrWhiteSpace(serverId))
            return null;
        IEnumerable<QuestionModel>? questions = assessment.GetAllQuestions().Where(q => q.ServerId == serverId);
        if (questions == null)
            return null;
        // The sequence is lazy and is evaluated against the questions at enumeration time. The
        // title and id variants copy it to a list.
        return questions.Select(q => q.Answer);
    }

    /// <summary>
    /// Gets the first answer by question title and optional repeat identifier.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="questionTitle">The question title.</param>
    /// <param name="repeatId">The repeat identifier.</param>
    /// <returns></returns>
    public static AnswerModel? GetAnswerByQuestionTitle(this AssessmentModel? assessment, string questionTitle, string? repeatId = null)
    {
        if (assessment == null || string.IsNullOrWhiteSpace(questionTitle))
            return null;
        if (!string.IsNullOrWhiteSpace(repeatId))
            return assessment.GetAllQuestions().FirstOrDefault(q => q.QuestionTitle == questionTitle && q.Answer?.RepeatId == repeatId)?.Answer;
        return assessment.GetAllQuestions().FirstOrDefault(q => q.QuestionTitle == questionTitle)?.Answer;
    }

    /// <summary>
    /// Gets the answers by question title.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="questionTitle">The question title.</param>
    /// <returns></returns>
    public static IEnumerable<AnswerModel>? GetAnswersByQuestionTitle(this AssessmentModel? assessment, string questionTitle)
    {
        if (assessment == null || string.IsNullOrWhiteSpace(questionTitle))
            return null;
        IEnumerable<QuestionModel>? questions = assessment.GetAllQuestions().Where(q => q.QuestionTitle == questionTitle);
        if (questions == null)
            return null;
        IEnumerable<AnswerModel>? result = questions.Select(q => q.Answer);
        if (result == null)
            return null;
        return result.ToList();
    }

    /// <summary>
    /// Gets the answer by question identifier.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="questionId">The question identifier.</param>
    /// <param name="repeatId">The repeat identifier.</param>
    /// <returns></returns>
    public static AnswerModel? GetAnswerByQuestionId(this AssessmentModel? assessment, int questionId, string? repeatId = null)
    {
        // Negative ids return null, while 0 is looked up.
        if (assessment == null || questionId < 0)
            return null;
        if (!string.IsNullOrWhiteSpace(repeatId))
            return assessment.GetAllQuestions().FirstOrDefault(q => q.QuestionId == questionId && q.Answer?.RepeatId == repeatId)?.Answer;
        return assessment.GetAllQuestions().FirstOrDefault(q => q.QuestionId == questionId)?.Answer;
    }

    /// <summary>
    /// Gets the answers by question identifier.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="questionId">The question identifier.</param>
    /// <returns></returns>
    public static IEnumerable<AnswerModel>? GetAnswersByQuestionId(this AssessmentModel? assessment, int questionId)
    {
        if (assessment == null || questionId < 0)
            return null;
        IEnumerable<QuestionModel>? questions = assessment.GetAllQuestions().Where(q => q.QuestionId == questionId);
        if (questions == null)
            return null;
        IEnumerable<AnswerModel>? result = questions.Select(q => q.Answer);
        if (result == null)
            return null;
        return result.ToList();
    }

    /// <summary>
    /// Gets the answer by linq expression.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="linq">The linq.</param>
    /// <param name="assessmentValidator">The assessment validator.</param>
    /// <returns></returns>
    public static AnswerModel? GetAnswerLinq(this AssessmentModel assessment, string linq, IAssessmentValidator assessmentValidator)
    {
        return assessmentValidator.FirstOrDefault(linq, assessment.Answers);
    }

    /// <summary>
    /// Setups the assessment questions.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="questionRepository">The question repository.</param>
    /// <param name="isEndOfLifePathway">if set to <c>true</c> [is end of life pathway].</param>
    /// <param name="isExceptionalCircumstancesPathway">if set to <c>true</c> [is exception pathway].</param>
    /// <param name="forceSetup">Whether force the question setup</param>
    /// <exception cref="Exception">Assessment does not have a UIVersion set</exception>
    public static void SetupQuestions(this AssessmentModel assessment, QuestionRepository questionRepository, bool isEndOfLifePathway, bool isExceptionalCircumstancesPathway, bool forceSetup = false)
    {
        // This returns early when the lists are already loaded, unless forceSetup is set. A null
        // assessment is ignored without error.
        if (assessment == null || assessment.AssessmentLovs != null && !forceSetup)
            return;

        AssessmentUIVersionModel? version = assessment.UIVersion;
        // The exception is thrown only when a setup will actually run.
        if (version == null)
            throw new Exception("Assessment does not have a UIVersion set");

        if (assessment.AssessmentLovs == null || forceSetup)
        {
            // When both pathway flags are set, end of life takes precedence.
            QuestionLoaderMode questionLoaderMode = isEndOfLifePathway ? QuestionLoaderMode.EndOfLifePathway :
                isExceptionalCircumstancesPathway ? QuestionLoaderMode.ExceptionCircumstancesPathway :
                QuestionLoaderMode.Normal;

            assessment.AssessmentLovs = questionRepository.GetAssessmentVersionConfig(version.AssessmentVersionId, version.UIVersionNumber, assessment.AssessmentType, questionLoaderMode);
        }
    }

    /// <summary>
    /// Executes the linq query on the assessments.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="linq">The linq.</param>
    /// <returns></returns>
    public static bool ExecuteLinq(this AssessmentModel assessment, string? linq, IAssessmentValidator assessmentValidator, bool defaultValue = false)
    {
        // The answers are copied to a new list on every call.
        return ExpressionEvaluator.Evaluate<bool>(null, linq, answers: assessment.Answers.ToList(), defaultValue: defaultValue, assessmentValidator: assessmentValidator);
    }

    /// <summary>
    /// Calculates the score.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="question">The question.</param>
    /// <returns></returns>
    public static decimal? CalculateScore(this AssessmentModel assessment, QuestionModel question)
    {
        // The evaluator is called with a non-nullable decimal and a default of 0, so the nullable
        // return comes from the declared type.
        return ExpressionEvaluator.Evaluate<decimal>(question.Answer, question.Calculation,
            assessment.Answers.ToList(),
            defaultValue: 0.0m,
            assessmentValidator: assessment.AssessmentValidator,
            question.IsBarthelScore);
    }

    /// <summary>
    /// Gets the visible sections from an assessment.
    /// Evaluate the result of the visible expression flag of each section and updates the IsVisible property of the respective section.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <returns></returns>
    public static List<SectionModel> GetVisibleSections(this AssessmentModel assessment)
    {
        // This is not a pure getter. It writes IsVisible and IsReadOnly on every section and
        // revalidates a section's questions when its visibility flips, because scoring depends on
        // whether a question is visible.
        return [.. assessment.GetSections().Where(sec =>
        {
            // defaultValue true is passed, so the evaluator's fallback keeps a section shown.
            // Read-only is evaluated with the default false instead.
            bool visible = assessment.ExecuteLinq(sec.Visible, assessment.AssessmentValidator, defaultValue: true);

            //if section visiblity changed, we need to live update the status of the questions, because they need to know in some situations
            //if they should count for scoring or not
            if (sec.IsVisible != visible)
            {
                sec.IsVisible = visible;
                // One snapshot of the answers is used for all questions of the flipped section.
                List<AnswerModel>? answers = [.. assessment.Answers];

                foreach (QuestionModel? visibleQuestion in sec.Questions)
                {
                    QuestionExtensions.Validate(visibleQuestion, answers: answers, answerChanged: null, assessmentValidator: assessment.AssessmentValidator);
                }
            }

            // A read-only assessment makes every section read-only and skips evaluating the
            // section's own expression.
            bool @readonly = assessment.Readonly || assessment.ExecuteLinq(sec.Readonly, assessment.AssessmentValidator);
            if (sec.IsReadOnly != @readonly)
            {
                sec.IsReadOnly = @readonly;
            }

            return visible;
        })];
    }

    /// <summary>
    /// Validates the questions.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="answers"></param>
    /// <param name="answerChanged"></param>
    public static void ValidateQuestions(this AssessmentModel assessment, List<AnswerModel> answers, AnswerModel? answerChanged = null)
    {
        // GetVisibleSections refreshes the visibility flags first, so questions in hidden sections
        // are not validated.
        IEnumerable<SectionModel>? sections = assessment.GetVisibleSections();

        foreach (SectionModel section in sections)
        {
            foreach (QuestionModel question in section.Questions)
            {
                question.Validate(answers: answers, answerChanged: answerChanged, assessmentValidator: assessment.AssessmentValidator);
            }
        }
    }

    /// <summary>
    /// Checks if the answer is numeric
    /// </summary>
    /// <param name="answer">The AnswerModel answer</param>
    /// <returns>Bool true or false</returns>
    public static bool IsNumeric(this AnswerModel answer)
    {
        // float.TryParse uses the current culture, so "1,5" may or may not count as numeric. A
        // null value gives false.
        return float.TryParse(answer.AnswerValue, out _);
    }

    /// <summary>
    /// Refresh failed validations.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="answerChanged"></param>
    public static void RefreshFailedValidations(this AssessmentModel assessment, AnswerModel? answerChanged)
    {
        bool result = false;
        List<AnswerModel> answersQueryable = [.. assessment.Answers];

        // result is captured by the lambda and reset for each validation, so one without
        // calculations never counts as failed. A validation with calculations counts as failed
        // only when every calculation evaluates true; evaluation stops at the first false one.
        List<ValidationModel> failedValidations = [.. assessment.GetValidations().Where(validation =>
        {
            result = false;
            if (validation.Calculations.Count > 0)
            {
                foreach (var calculation in validation.Calculations)
                {
                    result = ExpressionEvaluator.Evaluate<bool>(null, calculation.Linq, answers: answersQueryable, defaultValue: false, assessmentValidator: assessment.AssessmentValidator);
                    if (!result)
                    {
                        break;
                    }
                }
            }
            return result;
        })];

        // The stored failed validations are updated before the section markers are rebuilt from
        // the same list.
        assessment.UpdateFailedValidations(failedValidations);

        AssignValidationsToRespectiveSections(assessment, [.. assessment.Answers], failedValidations);
    }

    /// <summary>
    /// Helper method to assign validations to their respective sections
    /// </summary>
    /// <param name="assessment"></param>
    /// <param name="answers"></param>
    /// <param name="validations"></param>
    private static void AssignValidationsToRespectiveSections(AssessmentModel assessment, IEnumerable<AnswerModel> answers, List<ValidationModel> validations)
    {
        // The caches are keyed by the calculation's linq text and shared across all sections, so
        // each expression is parsed and matched once per call. A SELECT lookup that finds no
        // answer is cached as null and skipped on later sections too.
        Dictionary<string, AnswerModel> queryCache = [];
        Dictionary<string, IEnumerable<QuestionModel>> aggregateCache = [];

        foreach (SectionModel section in assessment.GetVisibleSections())
        {
            List<QuestionModel> allQuestions = [.. section.GetAllQuestions(true)];
            string? severity = null;
            string? message = null;

            // TakeWhile re-checks severity before each validation, so once a FATAL has been
            // recorded for this section no later validation is looked at. FATAL therefore wins
            // over any WARNING, and its message stays.
            foreach (ValidationModel validation in validations.TakeWhile(_ => severity != "FATAL"))
            {
                foreach (CalculationModel calculation in validation.Calculations)
                {
                    switch (calculation.CalculationType)
                    {
                        case "SELECT":
                            if (!queryCache.TryGetValue(calculation.Linq!, out AnswerModel? answer))
                            {
                                List<int> questionIdsFromLinq = GetQuestionIdsFromLinq(calculation.Linq!);
                                // Only the first answer whose QuestionId appears in the linq is
                                // used. For example, "QuestionId==12 || QuestionId==7" takes
                                // whichever answer for 12 or 7 comes first in answers.
                                answer = answers.FirstOrDefault(x => questionIdsFromLinq.Contains(x.QuestionId));
                                queryCache.Add(calculation.Linq!, answer);
                            }


                            if (answer == null)
                                continue;

                            // The question-level message is set only when that answer's question
                            // belongs to this section. A later matching validation overwrites
                            // ValidationOutput and Severity, so the last one wins.
                            QuestionModel? question = allQuestions.FirstOrDefault(x => x.QuestionId == answer.QuestionId);
                            if (question == null)
                                continue;

                            question.ValidationOutput = validation.Message;
                            question.Severity = validation.Severity;

                            // A WARNING is taken only while no FATAL is set, so it never
                            // downgrades a section. SELECT failures use a fixed section message
                            // instead of the validation's own text.
                            if (severity != "FATAL" && validation.Severity == "WARNING")
                            {
                                severity = "WARNING";
                                message = "The following warning conditions have been found. Please review them before continuing.";
                            }
                            else if (validation.Severity == "FATAL")
                            {
                                severity = "FATAL";
                                message = "The following error conditions have been found. Please review them before continuing.";
                            }
                            break;

                        case "AGGREGATE":
                            if (!aggregateCache.TryGetValue(calculation.Linq!, out IEnumerable<QuestionModel>? currentQuestions))
                            {
                                List<int> questionIdsFromLinq = GetQuestionIdsFromLinq(calculation.Linq!);
                                // AGGREGATE collects the questions of every answer the linq names,
                                // and the section is flagged if any of them is in it.
                                currentQuestions = [.. answers.Where(x => questionIdsFromLinq.Contains(x.QuestionId)).Select(x => x.Question)];
                                aggregateCache.Add(calculation.Linq!, currentQuestions);
                            }

                            if (!currentQuestions.Any(que => allQuestions.Any(secQue => secQue.QuestionId == que.QuestionId)))
                                continue;

                            if (severity != "FATAL" && validation.Severity == "WARNING")
                            {
                                severity = "WARNING";
                                message = validation.Message;
                            }
                            else if (validation.Severity == "FATAL")
                            {
                                severity = "FATAL";
                                message = validation.Message;
                            }
                            break;

                        case "NOTONE":
                        case "AND":
                        case "NONE":
                        case "MULTIPLE":
                        case "DUPLICATEVALUE":
                            // These calculation types are tied to a section by SectionId rather
                            // than by the question ids in their linq.
                            if (section.SectionId == calculation.SectionId)
                            {
                                if (severity != "FATAL" && validation.Severity == "WARNING")
                                {
                                    severity = "WARNING";
                                    message = validation.Message;
                                }
                                else if (validation.Severity == "FATAL")
                                {
                                    severity = "FATAL";
                                    message = validation.Message;
                                }
                            }
                            break;

                    }
                }
            }

            // Both fields are always written, so a section with no matching validations is reset
            // to null.
            section.Severity = severity;
            section.ValidationMessage = message;
        }
    }



    /// <summary>
    /// The third argument is a match timeout of 2000 ms. A pattern that runs longer throws
    /// RegexMatchTimeoutException.
    /// </summary>
    [GeneratedRegex(MatchQuestionIdPattern, RegexOptions.None, 2000)]
    private static partial Regex MatchQuestionIdRegex();

    /// <summary>
    /// Spaces are removed first, so "QuestionId == 12" matches as well. For example, "a.QuestionId
    /// == 12 &amp;&amp; a.QuestionId==7" gives [12, 7].
    /// </summary>
    private static List<int> GetQuestionIdsFromLinq(string linq) => MatchQuestionIdRegex()
            .Matches(linq.Replace(" ", ""))
            .Select(m => int.Parse(m.Groups[1].Value))
            .ToList();

    /// <summary>
    /// This method allows population of the passed assessments with random answers.
    /// </summary>
    /// <param name="assessment">The assessment.</param>
    /// <param name="healthConditions">List of LOV to populate answers with</param>
    /// <param name="mandatoryQuestionsOnly">Allow control over whether all of the question should be answered or not</param>
    /// <returns></returns>
    public static async Task PopulateAssessmentWithRandomAnswers(this AssessmentModel assessment, LovVersionedData healthConditions, bool mandatoryQuestionsOnly = false)
    {
        try
        {
            assessment.IsLoading = true;

            // First time we populate assessments with random answers we run the visible and readonly logic for all questions.
            // We do this 3 times, to make sure that any question linq conditions that may depend on other questions answers are also run.

            for (int i = 0; i < 3; i++)
            {
                foreach (SectionModel? section in assessment.GetVisibleSections())
                {
                    // The "Referral.ID" question is never filled.
                    PopulateQuestions(section.Questions.Where(q => q is not null && q.QuestionTitle != "Referral.ID"), healthConditions, mandatoryQuestionsOnly);
                }

                assessment.Validate();
                await Task.Delay(1000);
            }

            assessment.IsLoading = false;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Error, e);
            assessment.IsLoading = false;
        }
    }

    /// <summary>
    /// Helper method to get health conditions from assessment
    /// </summary>
    /// <param name="assessment">AssessmentModel</param>
    /// <param name="lovManager">LovsManager</param>
    /// <returns></returns>
    public static async Task<LovVersionedData> VersionedHealthConditions(this AssessmentModel assessment, LovsManager lovManager)
    {
        LovsModel? lov = await lovManager.GetAsync();
        string? targetVersion = assessment?.UIVersion?.Version?.HealthConditionVersion;

        // The health-condition list is matched on the exact version string. When none matches, an
        // empty list is returned instead of null, and the failure is logged only for the "IAT"
        // type.
        LovVersionedData? healthConditions = lov?.HealthConditions?.FirstOrDefault(x => x.Version == targetVersion);

        if (healthConditions == null)
        {
            if (assessment?.UIVersion?.Type == "IAT")
                Logger.Exception(new Exception($"No health conditions loaded for assessment version '{targetVersion}'"));
            healthConditions = new LovVersionedData
            {
                Lov = new()
            };
        }

        return healthConditions;
    }

    /// <summary>
    /// Sub-method to populate a single collection of questions
    /// </summary>
    /// <param name="questionsToPopulate">IEnumerable<QuestionModel></QuestionModel></param>
    /// <param name="healthConditions">LovVersionData</param>
    /// <param name="mandatoryQuestionsOnly">bool, default false</param>
    /// <returns></returns>
    private static void PopulateQuestions(IEnumerable<QuestionModel> questionsToPopulate, LovVersionedData healthConditions, bool mandatoryQuestionsOnly = false)
    {
        foreach (QuestionModel question in questionsToPopulate)
        {
            if (question.IsVisible && !question.IsReadOnly)
            {
                // Only empty answers are filled, so later passes keep earlier answers. With
                // mandatoryQuestionsOnly, optional questions stay empty.
                if (string.IsNullOrEmpty(question.Answer?.AnswerValue) && (!mandatoryQuestionsOnly || question.IsMandatory))
                {
                    PopulateAnswer(question.Answer, healthConditions);
                }

                // Sets are added only while none of the sub-questions is a repeating item.
                // MaxValue "3" adds sets 1 to 3, and an empty MaxValue adds 5.
                if (question is RepeatingQuestionModel repeatingQuestion && repeatingQuestion.SubQuestions?.Any(q => q.IsRepeatingItem) == false)
                {
                    int maxSetCount = string.IsNullOrWhiteSpace(repeatingQuestion.MaxValue) ? 5 : int.Parse(repeatingQuestion.MaxValue);
                    for (int setReference = 1; setReference <= maxSetCount; setReference++)
                    {
                        repeatingQuestion.AddSet(setReference);
                    }
                }

                // Sub-questions are filled recursively with the same visibility, read-only and
                // mandatory rules.
                if (question.SubQuestions?.Count > 0)
                {
                    PopulateQuestions(question.SubQuestions, healthConditions, mandatoryQuestionsOnly);
                }
            }
        }
    }

    /// <summary>
    /// Sub-method to populate a single answer
    /// </summary>
    /// <param name="answer">AnswerModel</param>
    /// <param name="healthConditions">LovVersionData</param>
    /// <returns></returns>
    private static void PopulateAnswer(AnswerModel? answer, LovVersionedData healthConditions)
    {
        if (answer is not null)
        {
            switch (answer.Question?.QuestionType?.QuestionTypeName)
            {
                case "text":
                    // Random text is written only when the question lacks RegexRestrictEntry. Its
                    // length is MaxLength, or 255 if unset. Restricted questions other than that
                    // one control are left empty.
                    if (answer.Question?.HasAttribute("RegexRestrictEntry") == false)
                        answer.AnswerValue = Utilities.RandomString(answer.Question?.MaxLength ?? 255);
                    else if (answer.ControlId == "carer_CarerTelephone")
                        answer.AnswerValue = "131313";

                    break;

                case "bool":
                    // HaveReviewed questions are always answered "Yes" with score 1.
                    if (answer.Question?.HasAttribute("HaveReviewed") == true)
                    {
                        answer.AnswerValue = "Yes";
                        answer.AnswerScore = 1;
                        break;
                    }

                    answer.AnswerScore = Utilities.RandomBool() ? 1 : 0;
                    // The value follows the score, so 1 always pairs with "Yes" and 0 with "No".
                    answer.AnswerValue = answer.AnswerScore == 0 ? "No" : "Yes";
                    break;

                case "list":
                    // A list answer that already has a value is left unchanged.
                    if (!string.IsNullOrEmpty(answer.AnswerValue))
                        break;

                    QuestionValueModel? randomEntry = RandomListItem(answer.Question, healthConditions);
                    if (randomEntry == null)
                    {
                        break;
                    }

                    answer.AnswerValue = randomEntry.ReturnValue;
                    answer.AnswerScore = randomEntry.QuestionScore;
                    answer.BarthelAnswerScore = randomEntry.BarthelQuestionScore;
                    break;

                case "integer":
                    // Random.Next(max) returns 0 to max-1. MaxValue "10" gives 0 to 9, and the
                    // default gives 0 to 98.
                    int maxValue = string.IsNullOrWhiteSpace(answer.Question.MaxValue) ? 99 : int.Parse(answer.Question.MaxValue);
                    answer.AnswerValue = $"{CoreConstants.Random.Next(maxValue)}";
                    break;

                case "date":
                    // The date is ten years before the current time, formatted with the current
                    // culture.
                    answer.AnswerValue = $"{DatetimeHelper.GetCurrentDateTime.AddYears(-10)}";
                    break;
            }
        }
    }

    /// <summary>
    /// Sub-method to get random entries from LOV entries
    /// </summary>
    /// <param name="question">QuestionModel</param>
    /// <param name="healthConditions">LovVersionedData</param>
    /// <returns></returns>
    private static QuestionValueModel? RandomListItem(QuestionModel? question, LovVersionedData healthConditions)
    {
        QuestionValueModel? valueModel = null;
        ICollection<QuestionValueModel>? questionValues = question?.QuestionValues;

        if (question.HasAttribute("HealthConditionType"))
        {
            // Health-condition questions draw from the versioned list instead of their own values.
            // The "no health conditions" entry is excluded so a real condition is picked, and the
            // value and display text are the same string.
            questionValues = healthConditions.Lov
                .Where(c => c.HealthConditionAnswer() != "0000:No health conditions present:No health conditions present")
                .Select(x => new QuestionValueModel
                {
                    OptionValue = x.HealthConditionAnswer(),
                    QuestionText = x.HealthConditionAnswer(),
                })
                .ToList()
                ;
        }

        if (questionValues != null && questionValues.Count > 0)
        {
            valueModel = questionValues.RandomEntry();
            // Entries marked NonSelectable are redrawn until a selectable one comes up.
            while (valueModel.NonSelectable)
            {
                valueModel = questionValues.RandomEntry();
            }
        }

        return valueModel;
    }
}
