/*
 * One analytics event: a name, its parameters and a microsecond timestamp, all required. With no
 * Equals override, the queue dictionary matches events by reference.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace toolbox.mobile.services.analytics.google;

[DataContract]
public class GoogleAnalyticsEvent
{
	// Google Analytics standard fields
	[DataMember]
	[JsonPropertyName("name")]
	public required string Name { get; set; }

	[DataMember]
	[JsonPropertyName("params")]
	public required GoogleAnalyticsParams Params { get; set; }

	[DataMember]
	[JsonPropertyName("timestamp_micros")]
	public required long TimestampMicros { get; set; }
}
