namespace Toolbox.Mobile.Business.Definitions.Models
{
    /// <summary>
    /// When an assessment version is in force, and the version of the lists of values it uses.
    /// </summary>
    public class AssessmentVersionModel
    {
        public DateTimeOffset EffectiveFrom { get; set; }

        public DateTimeOffset? EffectiveTo { get; set; }

        public string HealthConditionVersion { get; set; }
    }
}
