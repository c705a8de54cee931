namespace toolbox.mobile.services.analytics.google
{
	/// <summary>
	/// A batch as kept in a file under "events/" until it is sent.
	/// </summary>
	public class PersistedGoogleAnalyticsBatch
	{
		public string? ClientId { get; set; }

		public string? UserId { get; set; }

		public List<PersistedGoogleAnalyticsEvent> Events { get; set; } = [];
	}

	/// <summary>
	/// An event as kept in a file, with its device values filled or not.
	/// </summary>
	public class PersistedGoogleAnalyticsEvent
	{
		public string Name { get; set; }

		public GoogleAnalyticsParams Params { get; set; }

		public long TimestampMicros { get; set; }
	}
}
