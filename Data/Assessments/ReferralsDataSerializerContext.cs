using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Data.Assessments
{
    /// <summary>
    /// JSON of the referrals kept on the device; a referral's client may lead back to itself.
    /// </summary>
    [JsonSourceGenerationOptions(ReferenceHandler = JsonKnownReferenceHandler.Preserve)]
    [JsonSerializable(typeof(IATReferralDataModel))]
    public partial class ReferralsDataSerializerContext : JsonSerializerContext
    {
    }
}
