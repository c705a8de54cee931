using System.Text.Json.Serialization;

namespace toolbox.mobile.services.analytics.google
{
	/// <summary>
	/// The batch posted to the collect endpoint, and the batch kept in a file.
	/// </summary>
	[JsonSerializable(typeof(GoogleAnalyticsBatch))]
	[JsonSerializable(typeof(PersistedGoogleAnalyticsBatch))]
	public partial class GoogleAnalyticsSerializerContext : JsonSerializerContext
	{
	}
}
