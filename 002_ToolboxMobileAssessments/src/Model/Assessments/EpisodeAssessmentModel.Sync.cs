namespace Toolbox.Mobile.Assessments.Model.Assessments;

public partial class EpisodeAssessmentModel
{
    /// <summary>
    /// True when the answers changed since the last upload.
    /// </summary>
    public bool IsDirty => Assessment?.IsDirty ?? false;
}
