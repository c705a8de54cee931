using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Pipelines;

/// <summary>
/// Validates an assessment in the background, one request at a time: requests that come while a
/// validation runs wait in a backlog and run after it, in order. After each validation the
/// failed validations are refreshed, and a changed assessment's answers are saved.
/// </summary>
public class AssessmentValidationPipeline
{
    private readonly AssessmentRepository _assessmentRepository;
    private readonly AssessmentModel _assessment;
    private readonly Queue<ValidationRequest> _backlog = new();
    private readonly object _lock = new();

    public AssessmentValidationPipeline(AssessmentRepository assessmentRepository, AssessmentModel assessment, IPubSubService pubSubService, IAssessmentValidator assessmentValidator)
    {
        _assessmentRepository = assessmentRepository;
        _assessment = assessment;
    }

    public bool IsValidating { get; private set; }

    public void Validate(ValidationRequest request)
    {
        lock (_lock)
        {
            if (IsValidating)
            {
                _backlog.Enqueue(request);
                return;
            }
            IsValidating = true;
        }

        _ = Task.Run(() => RunAsync(request));
    }

    private async Task RunAsync(ValidationRequest? request)
    {
        while (request != null)
        {
            try
            {
                request.OnValidationStart?.Invoke(request.AnswerToValidate);
                _assessment.ValidateQuestions([.. _assessment.Answers], request.AnswerToValidate);
                _assessment.RefreshFailedValidations(request.AnswerToValidate);
                if (_assessment.IsDirty)
                {
                    await _assessmentRepository.SaveAsync(_assessment);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }

            // A validation that failed still ends, so that whoever waits for it goes on.
            try
            {
                if (request.OnValidationEnd != null)
                {
                    await request.OnValidationEnd(request.AnswerToValidate);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }

            lock (_lock)
            {
                if (!_backlog.TryDequeue(out request))
                {
                    IsValidating = false;
                }
            }
        }
    }
}
