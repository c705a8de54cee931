/*
 * Holds the parameters sent with each event. Three fields must be set when an instance is created,
 * and the rest are optional strings. Each is written under the snake_case name in its attribute.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace toolbox.mobile.services.analytics.google;

[DataContract]
public class GoogleAnalyticsParams
{
    /// <summary>
    /// Required, like EngagementTimeMsec and DebugMode, so every object initialiser must set all
    /// three.
    /// </summary>
    [DataMember]
    [JsonPropertyName("session_id")]
    public required string SessionId { get; set; }

    [DataMember]
    [JsonPropertyName("engagement_time_msec")]
    public required int EngagementTimeMsec { get; set; }

    [DataMember]
    [JsonPropertyName("debug_mode")]
    public required bool DebugMode { get; set; }

    [DataMember]
    [JsonPropertyName("screen_class")]
    public string? ScreenClass { get; set; }

    [DataMember]
    [JsonPropertyName("screen_name")]
    public string? ScreenName { get; set; }

    /// <summary>
    /// The manager fills Os, OsVersion, Device, DeviceModel, Build and AppVersion just before
    /// sending, and only where they are still null, so a value set by the caller is kept.
    /// </summary>
    [DataMember]
    [JsonPropertyName("ac_os")]
    public string? Os { get; set; }

	[DataMember]
	[JsonPropertyName("ac_os_version")]
	public string? OsVersion { get; set; }

    [DataMember]
	[JsonPropertyName("ac_build")]
	public string? Build { get; set; }

	[DataMember]
	[JsonPropertyName("ac_app_version")]
	public string? AppVersion { get; set; }

	/// <summary>
	/// Takes the hardware service's DeviceModel, while DeviceModel below takes DeviceDescription.
	/// </summary>
	[DataMember]
	[JsonPropertyName("ac_device")]
	public string? Device { get; set; }

	[DataMember]
	[JsonPropertyName("ac_device_model")]
	public string? DeviceModel { get; set; }

	[DataMember]
	[JsonPropertyName("ac_env")]
	public string? Env { get; set; }

	[DataMember]
	[JsonPropertyName("ac_endpoint")]
	public string? Endpoint { get; set; }

	/// <summary>
	/// Elapsed, StatusCode and FailedAttempts are strings, so numbers go out as JSON strings.
	/// </summary>
	[DataMember]
	[JsonPropertyName("ac_elapsed")]
	public string? Elapsed { get; set; }

	[DataMember]
	[JsonPropertyName("ac_status_code")]
	public string? StatusCode { get; set; }

	[DataMember]
	[JsonPropertyName("ac_action_name")]
	public string? ActionName { get; set; }

	[DataMember]
	[JsonPropertyName("ac_action_source")]
	public string? ActionSource { get; set; }

	[DataMember]
	[JsonPropertyName("ac_action_outcome")]
	public string? ActionOutcome { get; set; }

	[DataMember]
	[JsonPropertyName("ac_role_mismatch")]
	public string? RoleMismatch { get; set; }

	[DataMember]
	[JsonPropertyName("ac_failed_attempts")]
	public string? FailedAttempts { get; set; }

	[DataMember]
	[JsonPropertyName("ac_login_result")]
	public string? LoginResult { get; set; }

	[DataMember]
	[JsonPropertyName("ac_login_type")]
	public string? LoginType { get; set; }

}
