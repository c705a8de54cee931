using Riok.Mapperly.Abstractions;

namespace toolbox.mobile.services.analytics.google.Mappers
{
	/// <summary>
	/// Maps a batch to the form kept in a file and back.
	/// </summary>
	[Mapper]
	public static partial class GoogleAnalyticsMapper
	{
		public static partial GoogleAnalyticsBatch ToGoogleAnalyticsBatch(PersistedGoogleAnalyticsBatch batch);

		public static partial PersistedGoogleAnalyticsBatch ToPersistedGoogleAnalyticsBatch(GoogleAnalyticsBatch batch);
	}
}
