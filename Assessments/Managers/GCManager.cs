namespace Toolbox.Mobile.Assessments.Managers;

/// <summary>
/// Frees memory when a screen drops many view models at once, such as the questions of a section
/// that was left.
/// </summary>
public class GCManager
{
    public void CollectNow()
    {
        GC.Collect();
    }
}
