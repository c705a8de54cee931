using System.Text.Json.Serialization;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Review;

namespace Toolbox.Mobile.Services.Models.Assessments
{
    /// <summary>
    /// A support plan review under way for a user, and the referral it reviews.
    /// </summary>
    public class CurrentReviewServiceModel
    {
        public string ReferralId { get; set; }
        public SupportPlanReviewModel Review { get; set; }
    }

    [JsonSourceGenerationOptions(UseStringEnumConverter = true)]
    [JsonSerializable(typeof(List<CurrentReviewServiceModel>))]
    public partial class CurrentReviewsSerializerContext : JsonSerializerContext
    {
    }
}
