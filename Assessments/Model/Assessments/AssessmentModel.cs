/*
 * Holds a loaded assessment's configuration (sections, validations and summaries) and links its
 * saved answers to the question tree. After loading, PostInstanceSetup must run before validation
 * can work, because Validate does nothing until the validation pipeline exists.
 * MapAnswersToQuestions then attaches each stored answer to its question, making copies of
 * repeating items for each stored repeat. It finally creates empty answers for unanswered
 * questions when the assessment is editable. Later answer-value changes reach
 * OnChildPropertyChanged, which sends them through Validate to the pipeline and raises the start
 * and completion events.
 */
using System.Text.Json.Serialization;
using Riok.Mapperly.Abstractions;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Business.Definitions.Model.Assessments;
using Toolbox.Mobile.Core.Extensions;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Business.Definitions.Extensions;

namespace Toolbox.Mobile.Assessments.Model.Assessments;

public class AssessmentModel : Toolbox.Mobile.Business.Definitions.Model.Assessments.AssessmentModel
{
    private AssessmentLovsModel _assessmentLovs;
    /// <summary>
    /// Source of sections, validations and summaries; GetSections, GetValidations and GetSummaries
    /// read it directly, so it must be set before they or the mapping methods are called.
    /// </summary>
    public AssessmentLovsModel AssessmentLovs
    {
        get => _assessmentLovs;
        set => _assessmentLovs = value;
    }

    public IEnumerable<SectionModel> GetSections()
    {
        return AssessmentLovs.Sections;
    }

    public IEnumerable<Model.ValidationModel> GetValidations()
    {
        return AssessmentLovs.Validations;
    }

    public IEnumerable<SummaryRecordModel> GetSummaries()
    {
        return AssessmentLovs.Summary;
    }

    /// <summary>
    /// True only when configuration, UIVersion and at least one answer linked to a question exist,
    /// and the first section already has a question with an answer attached, i.e. answers have been
    /// mapped.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            if (AssessmentLovs != null && UIVersion != null && Answers?.Any(a => a.Question != null) == true)
            {
                var firstSection = AssessmentLovs.Sections?.FirstOrDefault();
                return firstSection?.Questions?.Any(a => a.Answer != null) ?? false;
            }
            return false;
        }
    }

    /// <summary>
    /// OnValidationStarted and OnValidationCompleted are raised from Validate and from the pipeline
    /// callbacks below.
    /// </summary>
    public EventHandler<AnswerModel> OnValidationCompleted;
    public EventHandler<AnswerModel> OnValidationStarted;
    public EventHandler<AnswerModel> OnFailedValidationsUpdated;
    public EventHandler<int> OnProgressUpdated;

    private AssessmentValidationPipeline _validationPipeline;
    public IAssessmentValidator AssessmentValidator;

    /// <summary>
    /// Each part is built once; if called again, existing instances are kept. The validator must
    /// exist before the pipeline, because the pipeline takes it in its constructor.
    /// </summary>
    public void PostInstanceSetup(AssessmentRepository assessmentRepository, IPubSubService pubSubService, IAssessmentValidatorFactory assessmentValidatorFactory)
    {
        Logger.Debug($"AssessmentValidator is null? {AssessmentValidator == null}");
        if (AssessmentValidator == null)
        {
            // Defaults to "IAT"; only the UA and New assessment types switch to "ANACC". A missing
            // UIVersion passes 0 for both version numbers.
            string assessmentTypeDescription = "IAT";
            AssessmentTypeModel? assessmentType = AssessmentTypeModelMapper.FromDescriptionString(AssessmentType);
            if (assessmentType == AssessmentTypeModel.UA || assessmentType == AssessmentTypeModel.New)
            {
                assessmentTypeDescription = "ANACC";
            }

            AssessmentValidator = assessmentValidatorFactory.CreateAssessmentValidator(assessmentTypeDescription, UIVersion?.AssessmentVersionId ?? 0, UIVersion?.UIVersionNumber ?? 0);
        }

        Logger.Debug($"ValidationPipeline is null? {_validationPipeline == null}");
        if (_validationPipeline == null)
        {
            _validationPipeline = new AssessmentValidationPipeline(assessmentRepository, this, pubSubService, AssessmentValidator);
        }
    }

    public override void OnChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        base.OnChildPropertyChanged(sender, args);

        // While IsLoading is set, as in UpdateQuestions, child changes do not start validation.
        if (IsLoading)
        {
            return;
        }

        var answerChanged = sender as AnswerModel;
        if (answerChanged != null && args.PropertyName == nameof(AnswerModel.AnswerValue))
        {
            Logger.Debug($"{answerChanged.Question?.QuestionTitle} Answer changed. Kicking off validation for {answerChanged.Question?.QuestionText}");
            Validate(answerChanged, addToBacklog: true);
            return;
        }

        // Some changes arrive with a list as sender; the first AnswerModel in it is validated, and
        // any others are ignored.
        if (sender is List<object> objList)
        {
            answerChanged = (AnswerModel)objList.FirstOrDefault(x => x is AnswerModel);
            if (answerChanged != null && args.PropertyName == nameof(AnswerModel.AnswerValue))
            {
                Logger.Debug($"{answerChanged.Question?.QuestionTitle} Answer changed. Kicking off validation for  {answerChanged.Question?.QuestionText}");
                Validate(answerChanged, addToBacklog: true);
            }
        }
    }

    /// <summary>
    /// Returns false when there is no pipeline yet, or when it is busy and addToBacklog is false;
    /// otherwise the request is queued and true is returned. Changes from OnChildPropertyChanged
    /// always pass addToBacklog, so they are never dropped for being busy.
    /// </summary>
    public override bool Validate(AnswerModel answerChanged, Func<AnswerModel, Task> onValidationCompleted = null, bool addToBacklog = false)
    {
        if (_validationPipeline != null)
        {
            if (_validationPipeline.IsValidating)
            {
                if (!addToBacklog)
                {
                    return false;
                }
            }

            Logger.Debug($"Validate started due to answer changed: '{answerChanged?.Question?.QuestionText}' ({answerChanged?.Question?.QuestionTitle}) set to '{answerChanged?.AnswerValue}'");

            // For this question the started and completed events fire at once for the changed
            // answer. The pipeline request carries no answer, and its completion callback forwards
            // every answer it reports.
            if (answerChanged?.QuestionId == 138)
            {
                OnValidationStarted?.Invoke(this, answerChanged);
                OnValidationCompleted?.Invoke(this, answerChanged);
                _validationPipeline.Validate(new ValidationRequest(
                                               answerToValidate: null,
                                               onValidationStart: InternalOnValidationStarted,
                                               onValidationEnd: async ans =>
                                               {
                                                   InternalOnValidationCompleted(ans);
                                                   if (onValidationCompleted != null)
                                                   {
                                                       await onValidationCompleted(ans);
                                                   }
                                               }));
                return true;
            }

            // Here the completion callback runs only for the answer that started this request
            // (compared with ==). Reports about other answers are not forwarded to the caller.
            _validationPipeline.Validate(new ValidationRequest(answerChanged,
                                                               InternalOnValidationStarted,
                                                               async ans =>
                                                               {
                                                                   if (ans == answerChanged)
                                                                   {
                                                                       InternalOnValidationCompleted(ans);
                                                                       if (onValidationCompleted != null)
                                                                       {
                                                                           await onValidationCompleted(ans);
                                                                       }
                                                                   }
                                                               }));
            return true;
        }
        return false;
    }

    private void InternalOnValidationStarted(AnswerModel answerModel)
    {
        OnValidationStarted?.Invoke(this, answerModel);
    }

    private void InternalOnValidationCompleted(AnswerModel answerModel)
    {
        OnValidationCompleted?.Invoke(this, answerModel);
    }

    /// <summary>
    /// Keys are QuestionId, RepeatId and AnswerOrder, but AnswerKey equality ignores AnswerOrder.
    /// So two answers differing only in order are logged as duplicates, and the later one replaces
    /// the earlier in the map.
    /// </summary>
    public void MapAnswersToQuestions()
    {
        if (Answers.Any())
        {
            Dictionary<AnswerKey, AnswerModel> answerMap = new();
            foreach (var answer in Answers)
            {
                AnswerKey key = new() { QuestionId = answer.QuestionId, RepeatId = answer.RepeatId, AnswerOrder = answer.AnswerOrder };
                if (answerMap.ContainsKey(key))
                {
                    var firstKey = answerMap.Keys.FirstOrDefault(a => a.Equals(key));
                    Logger.Error($"Duplicate key detected, key:{key}, dictKey:{firstKey}, existing - [value:{answerMap[key]?.AnswerValue}, score:{answerMap[key]?.AnswerScore}], new - [value:{answer?.AnswerValue}, score:{answer?.AnswerScore}]");
                }
                answerMap[key] = answer;
            }

            foreach (var section in GetSections())
            {
                MapQuestionAnswers(section.Questions, answerMap);
            }
        }

        // Runs even when there are no stored answers, so a fresh editable assessment gets empty
        // answers.
        CreateMissingAnswers();
    }

    /// <summary>
    /// Walks the question tree recursively. parent receives the copies made for repeating items,
    /// and repeatId limits matching to one repeat when walking inside a repeat copy.
    /// </summary>
    private void MapQuestionAnswers(IEnumerable<QuestionModel> questions, Dictionary<AnswerKey, AnswerModel> answerMap, QuestionModel parent = null, string? repeatId = null)
    {
        foreach (var question in questions)
        {
            if (question.IsRepeatingItem)
            {
                List<QuestionModel> repeatingItems = new();
                // Example: a repeating item with QuestionId 50 and stored keys (50, "r1") and (50,
                // "r2") gives two deep copies. Each copy gets its own answer and is appended to
                // parent's SubQuestions; with no parent, they are not attached anywhere.
                var repeatMatchKeys = repeatId == null ? answerMap.Keys.Where(k => k.QuestionId == question.QuestionId) : answerMap.Keys.Where(k => k.QuestionId == question.QuestionId && k.RepeatId == repeatId);
                foreach (var key in repeatMatchKeys)
                {
                    var repeatItem = question.DeepCopy(AssessmentsSerializerContext.PreserveReferences);
                    repeatItem.Answer = answerMap[key];
                    repeatingItems.Add(repeatItem);
                }

                // Only copies whose template has nested repeating questions are walked again, with
                // their own RepeatId so their children match answers from the same repeat.
                var matchingRepeatedItems = repeatingItems.Where(a => a.RepeatingQuestions.Any()).ToList();
                if (matchingRepeatedItems.Any())
                {
                    foreach (var matchedRepeatItem in matchingRepeatedItems)
                    {
                        MapQuestionAnswers(matchedRepeatItem.RepeatingQuestions, answerMap, matchedRepeatItem, matchedRepeatItem.Answer.RepeatId);
                    }
                }
                parent?.SubQuestions?.AddRange(repeatingItems);
            }
            else
            {
                // Plain questions look up a key with no RepeatId and order 1. A question without a
                // stored answer keeps a null Answer here, and CreateMissingAnswers fills it in
                // later.
                var answerKey = new AnswerKey { QuestionId = question.QuestionId, RepeatId = null, AnswerOrder = 1 };
                if (answerMap.TryGetValue(answerKey, out var existingAnswer))
                {
                    question.Answer = existingAnswer;
                }
            }

            if (question.SubQuestions != null)
            {
                // Sub-questions are walked without a repeatId, so they match by QuestionId alone.
                MapQuestionAnswers(question.SubQuestions.ToList(), answerMap, question);
            }

            if (question is RepeatingQuestionModel repeatingQuestion)
            {
                // Repeating questions get a back-reference to this assessment, also set in
                // CreateMissingAnswers.
                repeatingQuestion.Assessment = this;
                if (question.RepeatingQuestions.Any())
                {
                    MapQuestionAnswers(question.RepeatingQuestions, answerMap, repeatingQuestion);
                }
            }
        }
    }

    // Createa an empty AnswerModel for any question that doesn't have an answer.
    private void CreateMissingAnswers()
    {
        // Readonly assessments get no new answers; unanswered questions stay without one.
        if (!Readonly)
        {
            foreach (var question in GetSections().SelectMany(sec => sec.GetAllQuestions().Where(x => x.Answer == null)).AsEnumerable())
            {
                CreateMissingAnswers(question);
            }
        }
    }

    /// <summary>
    /// repeatQuestionId is passed to AddSet and CreateAnswer. It is not passed on when recursing
    /// into sub-questions.
    /// </summary>
    private void CreateMissingAnswers(QuestionModel question, string? repeatQuestionId = null)
    {
        if (question is RepeatingQuestionModel repeatingQuestion)
        {
            repeatingQuestion.Assessment = this;
            if (repeatingQuestion.RepeatingQuestions.Any())
            {
                // This is a Repeating Question. Add the minimumm amount of repeat answers that are needed. First check how many there are.
                var answerCount = Answers.Count(x => x.QuestionId == repeatingQuestion.RepeatingQuestions.First().QuestionId);

                // Example: MinimumItems 3 with one existing answer calls AddSet(2) and AddSet(3),
                // bringing the count up to the minimum. If the attribute is missing or the minimum
                // is already met, nothing is added.
                if (repeatingQuestion.HasAttribute("CreateDefaultRepeatItems") && repeatingQuestion.MinimumItems > 0 && answerCount < repeatingQuestion.MinimumItems)
                {
                    for (int i = answerCount; i < repeatingQuestion.MinimumItems; i++)
                    {
                        repeatingQuestion.AddSet(i + 1, repeatQuestionId);
                    }

                    return;
                }
            }
        }
        else
        {
            // Reuses the first stored answer with this QuestionId whatever its RepeatId. Only if
            // none exists is a new answer created, added to Answers and attached.
            var alreadyExisting = Answers.FirstOrDefault(x => x.QuestionId == question.QuestionId);
            if (alreadyExisting == null)
            {
                var answer = question.CreateAnswer(Id, repeatQuestionId);
                Answers.Add(answer);
                question.Answer = answer;
            }
            else
            {
                question.Answer = alreadyExisting;
            }

            foreach (var subQuestion in question.SubQuestions)
            {
                CreateMissingAnswers(subQuestion);
            }
        }
    }

    /// <summary>
    /// Copies the referral's readonly flag and then recomputes each section's readonly state from
    /// it.
    /// </summary>
    public void UpdateAssessmentReadonlyState(BaseReferralModel referral)
    {
        Readonly = referral.IsAssessmentReadonly;
        UpdateQuestions();
    }

    /// <summary>
    /// Hash codes use only QuestionId, so every key of one question shares a bucket and Equals
    /// decides the match. A key whose RepeatId is null matches any RepeatId of the same question;
    /// AnswerOrder is never compared.
    /// </summary>
    private class AnswerKey
    {
        public int QuestionId { get; set; }
        public string? RepeatId { get; set; } = null;
        public int? AnswerOrder { get; set; }

        public override string ToString()
        {
            return $"QuestionId:{QuestionId}, RepeatId:{RepeatId}, AnswerOrder:{AnswerOrder}";
        }

        public override bool Equals(object? obj)
        {
            if (obj is AnswerKey other)
            {
                return QuestionId == other.QuestionId && (RepeatId == null || RepeatId == other.RepeatId);
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return QuestionId.GetHashCode();
        }
    }

    /// <summary>
    /// Only the top-level questions of each section, unlike GetAllQuestions, which uses each
    /// section's GetAllQuestions.
    /// </summary>
    public List<QuestionModel> GetQuestions()
    {
        return GetSections().SelectMany(sec=>sec.Questions).ToList();
    }

    public List<QuestionModel> GetAllQuestions()
    {
        return GetSections().SelectMany(sec => sec.GetAllQuestions()).ToList();
    }

    /// <summary>
    /// IsLoading is raised around the loop so that section changes do not start validation through
    /// OnChildPropertyChanged. A section is readonly when the whole assessment is, or when its own
    /// Readonly rule, run through ExecuteLinq with AssessmentValidator, yields true.
    /// </summary>
    private void UpdateQuestions()
    {
        IsLoading = true;
        foreach (var section in GetSections())
        {
            section.IsReadOnly = Readonly || this.ExecuteLinq(section.Readonly, AssessmentValidator);
        }
        IsLoading = false;
    }

    /// <summary>
    /// Replaces the whole set: the list is cleared first, then the new failures are added with an
    /// Add change notification.
    /// </summary>
    public void UpdateFailedValidations(IEnumerable<ValidationModel> failedValidations)
    {
        FailedValidations.Clear();
        FailedValidations.AddRange(failedValidations, System.Collections.Specialized.NotifyCollectionChangedAction.Add);
    }
}
