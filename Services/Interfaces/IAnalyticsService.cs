using Toolbox.Mobile.Services.Models.EnumTypes;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Logs what the program does as analytics events.
    /// </summary>
    public interface IAnalyticsService
    {
        /// <summary>
        /// Logs an event: an action when <paramref name="name"/> is given, else a view of
        /// <paramref name="source"/>. A timing gives an <c>APITimingEvent</c> that is logged when stopped.
        /// </summary>
        object LogEvent(AnalyticsTypeServiceModel analyticsType, string name, string source);
    }
}
