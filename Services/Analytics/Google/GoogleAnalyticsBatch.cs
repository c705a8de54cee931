/*
 * Holds the body of one analytics post: client ID, user ID and the event list, each under its JSON
 * name.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace toolbox.mobile.services.analytics.google
{
	[DataContract]
	public class GoogleAnalyticsBatch
	{
		[DataMember]
		[JsonPropertyName("client_id")]
		public string? ClientId { get; set; }

		[DataMember]
		[JsonPropertyName("user_id")]
		public string? UserId { get; set; }

		/// <summary>
		/// Starts as an empty list, so a new batch has Count zero rather than null.
		/// </summary>
		[DataMember]
		[JsonPropertyName("events")]
		public List<GoogleAnalyticsEvent> Events { get; set; } = [];
	}
}
