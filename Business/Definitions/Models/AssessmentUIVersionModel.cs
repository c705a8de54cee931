namespace Toolbox.Mobile.Business.Definitions.Models
{
    /// <summary>
    /// One UI version of an assessment version: the questionnaire an assessment is answered on.
    /// </summary>
    public class AssessmentUIVersionModel
    {
        /// <summary>
        /// "IAT" or "ANACC".
        /// </summary>
        public string Type { get; set; }

        public double AssessmentVersionId { get; set; }

        public double UIVersionNumber { get; set; }

        /// <summary>
        /// True for the UI version that new assessments of its assessment version use.
        /// </summary>
        public bool IsCurrent { get; set; }

        public AssessmentVersionModel Version { get; set; }
    }
}
