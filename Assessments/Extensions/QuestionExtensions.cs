using System.Globalization;
using System.Text.RegularExpressions;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Core.Log.Loggers;

namespace Toolbox.Mobile.Assessments.Extensions;

public static class QuestionExtensions
{
    /// <summary>
    /// This method evaluates and runs logic if provided
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answers"></param>
    /// <param name="answerChanged">the answer that has changed, or null on first load</param>
    /// <param name="assessmentValidator"></param>
    /// <param name="runLocalValidations"></param>
    /// <returns>Optional list of answers that have changed that need to be merged with answers</returns>
    public static IEnumerable<AnswerModel> Validate(this QuestionModel question,
        List<AnswerModel> answers,
        AnswerModel? answerChanged,
        IAssessmentValidator assessmentValidator,
        bool runLocalValidations = true)
    {
        List<AnswerModel> updatedAnswers = [];

        var answer = question.Answer;
        List<AnswerModel> answersQuery;
        if (question.IsRepeatingItem && question.Answer?.RepeatId != null)
        {
            // For a repeating item, expressions see only answers with no RepeatId plus those from
            // the same repeat row. With rows "a" and "b", evaluating inside "a" never sees answers
            // from "b".
            answersQuery = answers.Where(a =>
                string.IsNullOrEmpty(a.RepeatId) ||
                (question.Answer?.RepeatId is { } repeatId && repeatId == a.RepeatId)).ToList();
        }
        else
        {
            answersQuery = answers.ToList();
        }

        // Sub-questions are evaluated first, with false, so their validation runs only when they
        // depend on the change. ResetVisibility and this question's ValidateQuestion validate them
        // again.
        foreach (var subQuestion in question.SubQuestions)
        {
            // false as we only need to evaluate the sub-question once
            updatedAnswers.AddRange(subQuestion.Validate(answersQuery, answerChanged, assessmentValidator, false));
        }

        // Read-only is evaluated on every call and before validation, because ValidateQuestion
        // treats read-only questions as valid.
        question.IsReadOnly = ExpressionEvaluator.Evaluate(question.Answer, question.Readonly, answersQuery, false,
            assessmentValidator);

        //If answer model is null it is first load so just run all logic
        if (answerChanged == null)
        {
            // Without a Visible expression, IsVisible keeps its current value.
            if (!string.IsNullOrEmpty(question.Visible))
            {
                question.IsVisible =
                    ExpressionEvaluator.Evaluate(answer, question.Visible, answersQuery, true, assessmentValidator);
            }

            if (!string.IsNullOrEmpty(question.Mandatory))
            {
                question.IsMandatory =
                    ExpressionEvaluator.Evaluate(question.Answer, question.Mandatory, answersQuery, false,
                        assessmentValidator);
            }

            if (runLocalValidations)
            {
                question.ValidateQuestion(answersQuery, assessmentValidator);
            }

            question.RunLocalCalculations(answersQuery, assessmentValidator);
        }
        else
        {
            var questionIdChanged = answerChanged.QuestionId;
            var questionIdChangedString = questionIdChanged.ToString();
            var dependsOnChangedQuestion = (question.QuestionDependencies?.Contains(questionIdChangedString) ?? false);

            //If the question has a visible expression that evaluate and check if it contains the question id that has changed
            //The visibility is important as a hidden field shouldn't effect other question calculations
            if (!string.IsNullOrWhiteSpace(question.Visible) &&
                (dependsOnChangedQuestion || question.Visible.Contains(questionIdChangedString)
                                          || (question.Visible.Equals("true", StringComparison.InvariantCultureIgnoreCase))))
            {
                // A Visible of "true" names no question, so it is re-evaluated on every change.
                // Ids are matched by text containment, so a longer id containing the same digits
                // also triggers re-evaluation.
                question.IsVisible = ExpressionEvaluator.Evaluate(question.Answer, question.Visible!, answersQuery,
                    true, assessmentValidator);
            }


            // if the question has prepopulatewith expression that evaluate and check if it contains the question that is changed
            if (!string.IsNullOrEmpty(question.PrepopulateWith) &&
                (dependsOnChangedQuestion || question.PrepopulateWith.Contains(questionIdChangedString) 
                                          || question.PrepopulateWith.Contains(answerChanged.Question.QuestionTitle)) && answer!.PrePopulate(answerChanged, false))
            {
                // Reached only when the expression names the changed question by id or title and
                // PrePopulate reported true. The answer is returned so the caller can merge it.
                updatedAnswers.Add(answer);
            }

            //If the question has a mandatory expression that evaluate and check if it contains the question that is changed
            if (!string.IsNullOrEmpty(question.Mandatory) && 
                (dependsOnChangedQuestion || question.Mandatory.Contains(questionIdChangedString)))
            {
                question.IsMandatory =
                    ExpressionEvaluator.Evaluate(answer, question.Mandatory, answersQuery, false, assessmentValidator);
            }

            //If the question has a readonly expression that evaluate and check if it contains the question that is changed
            if (!string.IsNullOrEmpty(question.Readonly) &&
                (dependsOnChangedQuestion || question.Readonly.Contains(questionIdChangedString)))
            {
                question.IsReadOnly =
                    ExpressionEvaluator.Evaluate(question.Answer, question.Readonly, answersQuery, false,
                        assessmentValidator);
            }

            //Check nested question levels if any question has a dependency then we know the question in question (pardon the pun) are affected
            var questionRequiresRevalidation =
                dependsOnChangedQuestion ||
                (question.Validation?.Contains(questionIdChangedString) ?? false) ||
                (question.Visible?.Contains(questionIdChangedString) ?? false) ||
                (question.Mandatory?.Contains(questionIdChangedString) ?? false) ||
                AncestorDependsOnQuestion(question, answers, questionIdChangedString);

            // The top-level call, where runLocalValidations is true, always validates. The
            // sub-question pass validates only on a dependency, when this question itself changed,
            // or when it is the parent of the changed one.
            if (runLocalValidations || (questionRequiresRevalidation ||
                                        question.QuestionId == questionIdChanged ||
                                        question.QuestionId == answerChanged.Question.ParentQuestionId))
            {
                question.ValidateQuestion(answersQuery, assessmentValidator);
            }

            // Runs after validation. It may recursively call Validate on every question that
            // references this one.
            question.RunLocalCalculations(answersQuery, assessmentValidator);
            
            // Only for questions whose ServerId starts with "rel_", and only when the changed
            // question is grouped under this one.
            if (question.ServerId?.StartsWith("rel_") ?? false)
            {
                // for 'Who checked', 'Who informed', 'Who helps' and 'Who else' checkboxes
                // both validation and text-field value depends on each individual selected question value
                if (question.ServerId == answerChanged?.Question?.ServerGroupedId)
                {
                    question.SetGroupedAnswerValue(answersQuery);
                }
            }
        }

        // Runs on both paths, once this question's own visibility is final.
        ResetVisibility(question, question.IsVisible, answersQuery, assessmentValidator);

        return updatedAnswers;
    }

    /// <summary>
    /// Walks up through ParentQuestionId, finding each parent through its answer in the list. Only
    /// the top-level ancestor's own expressions are examined, and a parent with no answer in the
    /// list yields false.
    /// </summary>
    private static bool AncestorDependsOnQuestion(QuestionModel question, List<AnswerModel> answers, string questionIdChangedString)
    {
        var updated = false;

        //If question is a sub question then check parent also has dependency
        if (question.ParentQuestionId.HasValue)
        {
            var parentAnswers = answers.Where(x => x.QuestionId == question.ParentQuestionId);
            foreach (var parentAnswer in parentAnswers)
            {
                var parentQuestion = parentAnswer.Question;
                if (parentQuestion != null)
                {
                    updated = AncestorDependsOnQuestion(parentQuestion, answers, questionIdChangedString);
                }

                //If an ancestor has a dependency then set appropriately
                if (updated)
                {
                    // Stops at the first parent whose chain reports a dependency.
                    break;
                }
            }
        }
        else
        {
            updated = (question.QuestionDependencies?.Contains(questionIdChangedString) ?? false)
                      || (question.Validation?.Contains(questionIdChangedString) ?? false)
                      || (question.Visible?.Contains(questionIdChangedString) ?? false)
                      || (question.Mandatory?.Contains(questionIdChangedString) ?? false);
        }

        return updated;
    }
    
    /// <summary>
    /// If top level question has subQuestions and question is not visible make all sub questions not visible
    /// </summary>
    /// <param name="question"></param>
    /// <param name="visible"></param>
    /// <param name="answers"></param>
    private static void ResetVisibility(QuestionModel question, bool visible, List<AnswerModel> answers, IAssessmentValidator assessmentValidator)
    {
        // A hidden parent hides every descendant. A visible parent shows sub-questions without a
        // Visible expression, while the others keep their evaluated visibility.
        if (question.SubQuestions != null && question.SubQuestions.Any())
        {
            foreach (var subQuestion in question.SubQuestions)
            {
                if (!visible)
                {
                    subQuestion.IsVisible = false;
                }
                else if (string.IsNullOrEmpty(subQuestion.Visible))
                {
                    subQuestion.IsVisible = true;
                }

                // Validation runs after visibility is set, because hidden questions always count
                // as valid.
                subQuestion.ValidateQuestion(answers, assessmentValidator);
                ResetVisibility(subQuestion, subQuestion.IsVisible, answers, assessmentValidator);
            }
        }
    }

    /// <summary>
    /// Evaluate calculations on question based on currently loaded answers.
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answers"></param>
    /// <param name="assessmentValidator"></param>
    private static void RunLocalCalculations(this QuestionModel question, List<AnswerModel> answers, IAssessmentValidator assessmentValidator)
    {
        var answer = question.Answer;
        if (answer == null || string.IsNullOrWhiteSpace(question.Calculation))
        {
            return;
        }

        if (question.QuestionType?.QuestionTypeName == "bool")
        {
            var calculate = ExpressionEvaluator.Evaluate(question.Answer, question.Calculation, answers, false, assessmentValidator);
            // A bool calculation stores score 1 with value "true", or score 0 with value "false".
            answer.AnswerScore =  calculate ? 1 : 0;
            answer.AnswerValue = answer.AnswerScore == 0 ? "false" : "true";
        }
        else if (question.QuestionType?.QuestionTypeName != "text")
        {
            // The result is evaluated as a nullable decimal and cast to int?, which truncates
            // toward zero (2.7 gives 2) and throws OverflowException outside the int range. A null
            // result leaves both score and value null.
            answer.AnswerScore = (int?)ExpressionEvaluator.Evaluate(question.Answer, question.Calculation, answers,
                default(decimal?), assessmentValidator, question.IsBarthelScore);
            answer.AnswerValue = answer.AnswerScore?.ToString();
        }
        else
        {
            // Formatted with the current culture, so 2.5 becomes "2,5" where the decimal separator
            // is a comma.
            answer.AnswerValue = ExpressionEvaluator.Evaluate(question.Answer, question.Calculation, answers, decimal.Zero,
                assessmentValidator, question.IsBarthelScore).ToString(CultureInfo.CurrentCulture);
        }

        var questionIdString = answer.QuestionId.ToString();

        // Collects other answers whose question references this id in any expression, including
        // calculations.
        var updatedAnswers = answers.Where(x => 
            x != answer && 
            x.Question != null && 
            (x.Question.QuestionDependencies != null && x.Question.QuestionDependencies.Contains(questionIdString)
             || (x.Question.Mandatory != null && x.Question.Mandatory.Contains(questionIdString))
             || (x.Question.Visible != null && x.Question.Visible.Contains(questionIdString))
             || (x.Question.PrepopulateWith != null && x.Question.PrepopulateWith.Contains(questionIdString))
             || (x.Question.Readonly != null && x.Question.Readonly.Contains(questionIdString))
             || (x.Question.Calculation != null && x.Question.Calculation.Contains(questionIdString)))
        );

        foreach (var updatedAnswer in updatedAnswers)
        {
            // Each dependent is re-evaluated as if this calculated answer had just changed, so
            // calculations can cascade through several levels. The returned list of prepopulated
            // answers is not used here.
            updatedAnswer.Question.Validate(answers, answer, assessmentValidator);
        }
    }

    /// <summary>
    /// Run the local validations defined as question attributes
    /// </summary>
    /// <param name="question"></param>
    /// <param name="assessmentValidator"></param>
    /// <param name="answerChanged"></param>
    /// <param name="answers"></param>
    private static void RunLocalValidations(this QuestionModel question, IAssessmentValidator assessmentValidator, AnswerModel? answerChanged = null, List<AnswerModel>? answers = null)
    {
        var answer = question.Answer;

        // Without a list, expressions see only this question's answer.
        answers ??= [answer];

        // Repeating questions, a missing answer or no attributes leave Severity and
        // ValidationOutput unchanged.
        if (question is RepeatingQuestionModel ||
            answer == null ||
            !question.QuestionAttributeValues.Any())
        {
            return;
        }

        if(question.QuestionAttributeValues.Any(v => !string.IsNullOrWhiteSpace(v.Validation)))
        {
            // After a change, only entries whose expression mentions the changed id run. On first
            // load all entries with a Validation run.
            var entries = answerChanged != null ? question.QuestionAttributeValues.Where(val => !string.IsNullOrWhiteSpace(val.Validation)
                && val.Validation.Contains(answerChanged.QuestionId.ToString())) : 
                question.QuestionAttributeValues.Where(val => !string.IsNullOrWhiteSpace(val.Validation));

            // Messages are cleared before the filtered loop, so a message from an entry that is
            // not re-run after a change is dropped.
            question.Severity = null;
            question.ValidationOutput = null;

            // The first entry whose expression is true wins, so the order of
            // QuestionAttributeValues decides which message is shown.
            foreach (var entry in entries)
            {
                if (ExpressionEvaluator.Evaluate(question.Answer, entry.Validation, answers, false, assessmentValidator))
                {
                    // Upper-casing lets a severity of "error" match the "ERROR" check in
                    // ValidateQuestion.
                    question.Severity = entry.ErrorType.ToUpper();
                    question.ValidationOutput = entry.ErrorMessage;
                    break;
                }
            }
        }
        else
        {
            question.Severity = null;
            question.ValidationOutput = null;
        }
    }
    
    
    /// <summary>
    /// Validate questions and run sub validations, update question's IsValid flag for individual leaf question and subquestions
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answers"></param>
    /// <param name="assessmentValidator"></param>
    private static void ValidateQuestion(this QuestionModel question, List<AnswerModel> answers, IAssessmentValidator assessmentValidator)
    {
        // Hidden, read-only or disabled questions always count as valid, and everything below is
        // skipped for them, including the 'No one' reset.
        if (!question.IsVisible || question.IsReadOnly || !question.IsEnabled)
        {
            question.IsValid = true;

            return;
        }
        
        // When "No one" is answered Yes, every other sub-question answered Yes is set to "No" with
        // score 0. This happens before the sub-questions are validated.
        const string whoHelpsHeaderText = "Who helps?";
        if (question.QuestionText == whoHelpsHeaderText)
        {
            var noOneCheckbox = question.SubQuestions?.Any(a => a.QuestionText == "No one" && a.Answer.AnswerValue == "Yes") ?? false;
            if (noOneCheckbox is true)
            {
                var incorrectlySelectedCheckboxes = question.SubQuestions?.Where(a => a.QuestionText != "No one" && a.Answer.AnswerValue == "Yes")?.ToList();
                if (incorrectlySelectedCheckboxes?.Count > 0)
                {
                    foreach (var incorrectCheckbox in incorrectlySelectedCheckboxes)
                    {
                        incorrectCheckbox.Answer.AnswerValue = "No";
                        incorrectCheckbox.Answer.AnswerScore = 0;
                    }
                    Logger.Info($"Reset {incorrectlySelectedCheckboxes.Count} answers to false in 'Who helps?' question {question.QuestionId} as 'No one' was selected");
                }
            }
        }
        
        // Only the repeating and group types use the combined validity of the sub-questions.
        var subIsValid = true;
        if (question.SubQuestions != null && question.SubQuestions.Any())
        {
            foreach (var subQuestion in question.SubQuestions)
            {
                subQuestion.ValidateQuestion(answers, assessmentValidator);
                subIsValid &= subQuestion.IsValid;
            }
        }
        var answer = question.Answer;

        //Local run attribute validation sets error messages
        question.RunLocalValidations(assessmentValidator, answers: answers);

        // QuestionType is dereferenced without a null check here. Types not listed leave IsValid
        // unchanged.
        switch (question.QuestionType.QuestionTypeName)
        {
            case "mainheader":
            case "header":
            case "subheader":
            case "label":
                // A heading or label that is not mandatory is always valid. When mandatory, only
                // its Validation expression decides.
                question.IsValid = !(question.IsMandatory) || (
                    string.IsNullOrEmpty(question.Validation) ||
                    ExpressionEvaluator.Evaluate(question.Answer, question.Validation, answers, true, assessmentValidator));
                break;
            case "bool":
            case "list":
            case "date":
                // A mandatory question needs a non-blank value and no ERROR severity, so a warning
                // does not block it. Validation is applied after that when present.
                question.IsValid =
                    ((!question.IsMandatory) ||
                     (question.IsMandatory &&
                      (!string.IsNullOrWhiteSpace(answer?.AnswerValue) && question.Severity != "ERROR")))
                        ? (!string.IsNullOrEmpty(question.Validation)
                            ? ExpressionEvaluator.Evaluate(question.Answer, question.Validation, answers, true,
                                assessmentValidator)
                            : true)
                        : false;
                break;
            case "text":
                // Text answers must also match RegexValidateMatch.
                question.IsValid =
                    ((!question.IsMandatory) ||
                     (question.IsMandatory && (!string.IsNullOrWhiteSpace(answer?.AnswerValue)
                                               && question.Severity != "ERROR")))
                        ? ((string.IsNullOrEmpty(question.Validation))
                            ? question.IsValidTextAnswer(answer)
                            : (
                                ExpressionEvaluator.Evaluate(question.Answer, question.Validation, answers, true,
                                    assessmentValidator))
                              && question.IsValidTextAnswer(answer))
                        : false;
                break;
            case "integer":
                // When not mandatory, an empty value is valid and a non-empty value must be a
                // number within MinValue/MaxValue; the Validation expression is not applied. When
                // mandatory, the value must be non-blank, match the regex, be a number in range
                // and pass Validation.
                question.IsValid = (question.IsMandatory ||
                                    ((!string.IsNullOrEmpty(answer?.AnswerValue))) && !question.IsValidNumberAnswer(answer))
                    // can be empty for integer answer (as of now 21.07.22) but only if allowed
                    ? (question.IsMandatory
                        ? (!string.IsNullOrWhiteSpace(answer?.AnswerValue)) && question.IsValidTextAnswer(answer) &&
                          question.IsValidNumberAnswer(answer) &&
                          ((!string.IsNullOrEmpty(question.Validation))
                              ? ExpressionEvaluator.Evaluate(question.Answer, question.Validation, answers, true,
                                  assessmentValidator)
                              : true)
                        : false)
                    : true;
                break;
            case "repeating":
                // Repeating questions are checked whether or not they are mandatory. All rows must
                // be valid, the row count must lie within Min/Max, and Validation must pass.
                question.IsValid = subIsValid && ((question.IsValidRepeatingAnswer(answer) &&
                                                   (string.IsNullOrWhiteSpace(question.Validation)
                                                    ||
                                                    (!string.IsNullOrEmpty(question.Validation) &&
                                                     ExpressionEvaluator.Evaluate(question.Answer, question.Validation,
                                                         answers, true, assessmentValidator)))));
                break;
            case "group":
                // A group is checked only when it is mandatory.
                question.IsValid = ((!question.IsMandatory) ||
                                    (subIsValid && ((question.IsValidRepeatingAnswer(answer) &&
                                                     (string.IsNullOrWhiteSpace(question.Validation)
                                                      || (!string.IsNullOrEmpty(question.Validation) &&
                                                          ExpressionEvaluator.Evaluate(question.Answer,
                                                              question.Validation, answers, true,
                                                              assessmentValidator)))))));
                break;
        }
    }
    
    /// <summary>
    /// Determines if the answer conforms to number rules for question (MinValue and MaxValue)
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answer"></param>
    /// <returns></returns>
    public static bool IsValidNumberAnswer(this QuestionModel question, AnswerModel answer)
    {
        if (!answer.IsNumeric())
        {
            return false;
        }

        // The value is parsed with the current culture. Bounds are inclusive: MaxValue "10"
        // accepts 10 and rejects 10.5, and an unparseable bound is ignored.
        if (!float.TryParse(answer.AnswerValue, out float answerValue))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(question.MaxValue))
        {
            if (float.TryParse(question.MaxValue, out float Value) && Value < answerValue)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(question.MinValue))
        {
            if (float.TryParse(question.MinValue, out float Value) && Value > answerValue)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Determines if the answer conforms to rules for question (MinValue and MaxValue) on repeating questions,
    /// repeating questions do not have an answer so instead the answer is determined by the number of related sub questions.
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answer"></param>
    /// <returns></returns>
    public static bool IsValidRepeatingAnswer(this QuestionModel question, AnswerModel answer)
    {
        if (question?.QuestionType?.QuestionTypeName != "repeating" && question?.QuestionType?.QuestionTypeName != "group")
        {
            return false;
        }

        // Counts distinct RepeatIds among repeating-item sub-questions. Rows "a", "a", "b" give 2,
        // and all null RepeatIds count as one row.
        var answerValueInt = question.SubQuestions?.Where(q => q.IsRepeatingItem)?.GroupBy(x => x.Answer?.RepeatId)?.Count() ?? 0;
        if (!string.IsNullOrWhiteSpace(question.MaxValue))
        {
            if (float.TryParse(question.MaxValue, out float Value) && Value < answerValueInt)
                return false;
        }

        if (!string.IsNullOrWhiteSpace(question.MinValue))
        {
            if (float.TryParse(question.MinValue, out float Value) && Value > answerValueInt)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Determines if the answer conforms to text rules for question
    /// </summary>
    /// <param name="question"></param>
    /// <param name="answer"></param>
    /// <returns></returns>
    public static bool IsValidTextAnswer(this QuestionModel question, AnswerModel answer)
    {
        // Regex.IsMatch accepts a match anywhere in the value unless the pattern is anchored. A
        // blank answer is valid only when the question is not mandatory.
        if (string.IsNullOrEmpty(question.RegexValidateMatch))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(answer.AnswerValue))
        {
            return Regex.IsMatch(answer.AnswerValue,
                question.RegexValidateMatch);
        }

        return !question.IsMandatory;
    }

    /// <summary>
    /// Synchronizes the answer value and the sum of the scores of grouped 'Who Check', 'Who Informed', 'Who Helps' and 'Who Else' checkboxes if present
    /// </summary>
    /// <param name="question">The question containing the grouped answers.</param>
    /// <param name="answers">The collection of all available answers.</param>
    public static void SetGroupedAnswerValue(this QuestionModel question, IEnumerable<AnswerModel> answers)
    {
        // The value becomes the texts of grouped questions answered "Yes", joined by ";" in list
        // order, for example "Family;Neighbour". With no grouped answers the value is left as it
        // is; with none answered "Yes" it becomes empty.
        if (string.IsNullOrWhiteSpace(question.ServerId) || question.Answer is null) 
            return;
        
        var groupAnswers = answers?.Where(x => x.Question is not null && x.Question.ServerGroupedId == question.ServerId)?.ToList();
        if (groupAnswers?.Count > 0)
        {
            var calculatedValue = groupAnswers.Where(a => a.AnswerValue == "Yes");
            var groupAnswersValue = string.Join(";", calculatedValue.Select(x => x.Question?.QuestionText));
            
            // We check if the value has been changed to avoid triggering unnecessary data binding loops
            if (question.Answer.AnswerValue != groupAnswersValue)
            {
                question.Answer.AnswerValue = string.Join(";", calculatedValue.Select(x => x.Question?.QuestionText));
                Logger.Debug($"Set Grouped Answer value '{question.ServerId}' = '{question.Answer.AnswerValue}'");
            }
        }
    }
}
