/*
 * Chooses between a plain analytics event and a timing in IAnalyticsService.LogEvent.
 */
namespace Toolbox.Mobile.Services.Models.EnumTypes
{
    public enum AnalyticsTypeServiceModel
    {
        Event,
        Timing
    }
}
