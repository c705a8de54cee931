using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// JSON of the residential facility referrals, as downloaded, uploaded and kept on the device.
/// </summary>
[JsonSerializable(typeof(ReferralModel))]
[JsonSerializable(typeof(List<ReferralModel>))]
public partial class ResidentialReferralsSerializerContext : JsonSerializerContext
{
}
