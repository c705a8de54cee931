using Toolbox.Mobile.Assessments.Model.EnumTypes;

namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// One step of a sync: its message, its kind, the action that runs it and how it went.
/// </summary>
public class SyncStep
{
    private readonly string _title;

    public SyncStep(string message, SyncStepTypeModel type, Func<CancellationToken, SyncStep, Task> action)
    {
        _title = message;
        Message = message;
        Type = type;
        Action = action;
    }

    public string Message { get; set; }

    public SyncStepTypeModel Type { get; }

    public Func<CancellationToken, SyncStep, Task> Action { get; }

    public bool IsConfiguration => Type == SyncStepTypeModel.Configuration;

    /// <summary>
    /// Set from a reset until the step starts; a step never run is waiting.
    /// </summary>
    public bool IsWaiting { get; set; } = true;

    public bool IsRunning { get; set; }

    public bool IsSuccessful { get; set; }

    /// <summary>
    /// Null while the step waits or runs; then whether it failed.
    /// </summary>
    public bool? HasError => IsWaiting || IsRunning ? null : !IsSuccessful;

    /// <summary>
    /// Back to waiting, not successful, with its first message.
    /// </summary>
    public void Reset()
    {
        Message = _title;
        IsWaiting = true;
        IsRunning = false;
        IsSuccessful = false;
    }
}
