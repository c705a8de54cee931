namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// The first intervention for a referral's client: when, how it went and its timing. A change
/// marks it dirty until the server has it.
/// </summary>
public class FirstInterventionModel
{
    private DateTimeOffset? _date;
    private string _outcome;
    private string _timing;

    public DateTimeOffset? Date { get => _date; set => Set(ref _date, value); }
    public string Outcome { get => _outcome; set => Set(ref _outcome, value); }
    public string Timing { get => _timing; set => Set(ref _timing, value); }

    public bool IsDirty { get; set; }

    public void ClearDirty()
    {
        IsDirty = false;
    }

    private void Set<T>(ref T field, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            IsDirty = true;
        }
    }
}

/// <summary>
/// The key performance indicator of a referral: its due date and milestone.
/// </summary>
public class KpiModel
{
    public DateTimeOffset? DueDate { get; set; }
    public string Milestone { get; set; }
    public string Priority { get; set; }
    public string AssessmentSetting { get; set; }
    public string AssessmentType { get; set; }
}
