namespace toolbox.mobile.services.analytics.google
{
	/// <summary>
	/// A batch as kept in a file under "events/" until it is sent.
	/// </summary>
	public class PersistedGoogleAnalyticsBatch
	{
		public string? ClientId { get; set; }

		public string? UserId { get; set; }

		public List<GoogleAnalyticsEvent> Events { get; set; } = [];
	}
}
