/*
 * Adds the assessment URLs. QuestionnaireUrl writes both versions with one decimal in the
 * invariant culture, so versions 2 and 1 give .../2.0/1.0.
 */
using System.Globalization;

namespace Toolbox.Mobile.Services
{
    public partial class EnvironmentHelper
    {
        public string AssessmentVersionsUrl => Url("api/assessments/versions");

        public string QuestionnaireUrl(string type, double assessmentVersionId, double uiVersionNumber) =>
            Url(string.Format(CultureInfo.InvariantCulture, "api/assessments/questionnaires/{0}/{1:F1}/{2:F1}", type, assessmentVersionId, uiVersionNumber));

        public string HealthConditionsUrl(string version) => Url($"api/lovs/healthconditions/{Uri.EscapeDataString(version)}");
    }
}
