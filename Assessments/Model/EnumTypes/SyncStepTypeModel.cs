namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// Kinds of sync step: a configuration step may be skipped by a sync, an essential one is always run.
/// </summary>
public enum SyncStepTypeModel
{
    Configuration,
    Essential
}
