/*
 * Adds the URLs of IAT referrals, IAT assessments and support plan reviews under the environment
 * host.
 */
namespace Toolbox.Mobile.Services
{
    public partial class EnvironmentHelper
    {
        public string IATReferralsUrl => Url("api/iat/referrals");

        public string IATAssessmentsUrl => Url("api/iat/assessments");

        public string SupportPlanReviewsUrl => Url("api/iat/reviews");
    }
}
